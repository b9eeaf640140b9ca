/*
 * Supplies an IL interpreter frame whose generic context and arguments come from a live CorDebug
 * stack frame. Generic substitutions are built by converting the physical frame's type and method
 * generic arguments to metadata types and matching them to the method's type parameters. For async
 * frames, argument 0 comes from the frame's async state machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackFrames;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackValueOrigins;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Values;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  public class CorILInterpreterStackFrame : ILInterpreterRealStackFrame<ICorDebugValue>
  {
    /// <summary>
    /// Source of both the generic arguments and, for async frames, the state machine value.
    /// </summary>
    protected readonly IStackFrame myStackFrame;

    public CorILInterpreterStackFrame([NotNull] IStackFrame stackFrame, [NotNull] IInterpreterContext<ICorDebugValue> context,
      [NotNull] IMethodBody methodBody, [NotNull] IMetadataMethod contextMethod) : base(context, contextMethod, methodBody)
    {
      myStackFrame = stackFrame;
    }

    protected override Dictionary<IMetadataTypeParameter, IMetadataType> GetSubstitutionsInternal()
    {
      return GetSubstitutionsInternal(myStackFrame, MetadataMethod);
    }

    /// <summary>
    /// Static so the substitution logic can be reused with any frame and method. The casts expect
    /// CorDebug-backed objects; any other adapter, session or reified type throws
    /// InvalidCastException.
    /// </summary>
    internal static Dictionary<IMetadataTypeParameter, IMetadataType> GetSubstitutionsInternal(IStackFrame stackFrame, IMetadataMethod method)
    {
      var stackFrameEx = IStackFrameEx.ToInternal(stackFrame);
      var corFramePhysicalAdapter = (CorFramePhysicalAdapter) stackFrameEx.PhysicalAdapter;
      var session = (CorDebuggerSession) stackFrame.DebuggerSession;
      var typeArgumentTypes = corFramePhysicalAdapter.TypeGenericArguments.Select(type => ((CorReifiedType) type).CorType).ToArray();
      var methodArgumentTypes = corFramePhysicalAdapter.MethodGenericArguments.Select(type => ((CorReifiedType) type).CorType).ToArray();
      // Type and method arguments stay in separate arrays so each set is matched to its own
      // parameter list.
      var typeParameters = typeArgumentTypes.Select(type => CorMetadataUtil.GetMetadataType(type, session)).ToArray();
      var methodParameters = methodArgumentTypes.Select(type => CorMetadataUtil.GetMetadataType(type, session)).ToArray();

      return MethodResolutionUtil.GetSubstitutionsByMethod(method, typeParameters, methodParameters);
    }

    protected override ArgStackValueOrigin CreateArgStackValue(int i)
    {
      // Every other index, and argument 0 of a non-async frame, falls through to the base
      // implementation.
      if (i == 0)
      {
        if (myStackFrame is AsyncStackFrame<ICorFrame> asyncStackFrame)
        {
          var value = (AsyncStateMachineDecorator<ICorValue>) asyncStackFrame.AsyncAsyncStateMachine;
          // Reads the state machine's value with the interpreter's options, then wraps it with the
          // decorator's metadata type.
          var rawThis = value.ValueReference.GetValue(InterpreterContext.Options).Value;
          var metadataType = ((JetMetadataTypeLite) value.Type).MetadataType;
          return new RealArgStackValueOrigin(0, metadataType, InterpreterContext.WrapRealValue(rawThis, metadataType));
        }
      }

      return base.CreateArgStackValue(i);
    }
  }
}
