/*
 * Asks the stepper to step through methods owned by the ValueTask method builders, matching the
 * non-generic builder by full name and the generic one by its definition; a state without an
 * owning type is not stepped through.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32.Threads;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32.Steppers.Impl;

[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CorValueTaskShouldStepThroughHandler :
  ICustomShouldStepThroughHandler<ICorThread, CorAfterStepState, CorStepContext>
{
  public bool ShouldStepThrough(CorAfterStepState state)
  {
    var typeInfo = state.MethodInfo?.OwnerType;
    if (typeInfo == null)
      return false;

    return typeInfo.FullName == "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder" ||
           typeInfo.GetGenericTypeDefinition().FullName == "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1";
  }
}
