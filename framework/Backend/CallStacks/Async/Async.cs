/*
 * Carries async state machine data for stack frames. AsyncStackFrame extends a plain frame with a
 * state machine decorator and precomputed frame properties. RetrieveStateMachine builds that
 * decorator from a frame's this value.
 */
using System;
using System.Linq;
using JetBrains.Util;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.CallStacks.Async
{
  public interface IAsyncMethodInfoProvider<TModule, TFrame>
  {
  }

  /// <summary>
  /// Passes no readAgain to the base, so the frame object stays the one it was built with.
  /// </summary>
  public class AsyncStackFrame<TFrame>(IDebuggerSessionInternal session, ICallStack callStack, int index, TFrame frame,
    ulong appDomainId, Func<StackFrame<TFrame>, IFramePhysicalAdapter> createPhysicalAdapter,
    IAsyncStateMachineDecorator stateMachine, IStackFrameProperties properties)
    : StackFrame<TFrame>(session, callStack, index, frame, appDomainId, createPhysicalAdapter)
  {
    public IAsyncStateMachineDecorator AsyncAsyncStateMachine { get; } = stateMachine;
    public IStackFrameProperties Properties { get; } = properties;
  }

  public static class AsyncFrameEx
  {
    // The state machine is the `this` of a MoveNext frame; its decorator is built for the reference's value type.
    public static IAsyncStateMachineDecorator RetrieveStateMachine(IStackFrame frame, IEvaluationOptions options, ILogger logger)
    {
      try
      {
        var thisReference = frame.ToInternal().PhysicalAdapter.GetThis();
        // The value type comes from the first closed IValueReference<T> that the reference
        // implements, found by reflection because the frame's value type is not known statically.
        // A null this or a reference without that interface gives null.
        var valueType = thisReference?.GetType().GetInterfaces()
          .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValueReference<>))?.GetGenericArguments()[0];
        if (valueType == null)
          return null;
        // Closes AsyncStateMachineDecorator over that type. If the options do not also implement
        // IValueFetchOptions, the cast throws and the catch logs a warning and returns null.
        return (IAsyncStateMachineDecorator) Activator.CreateInstance(
          typeof(AsyncStateMachineDecorator<>).MakeGenericType(valueType), thisReference, (IValueFetchOptions) options);
      }
      catch (Exception e)
      {
        logger.Warn($"Unable to retrieve the state machine: {e.Message}");
        return null;
      }
    }
  }
}
