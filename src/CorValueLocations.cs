/*
 * Maps a debugger value to the source location of the call that produced it. Only return values
 * captured by ReturnValueManager get a location; every other value yields null.
 */
using JetBrains.Lifetimes;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Win32.Steppers.Impl;

namespace Mono.Debugging.Win32;

[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CorValueLocations : IValueLocations
{
  public SourceLocation GetValueLocation(IValue value, Lifetime lifetime)
  {
    if (value is not IValue<ICorValue> corValue)
      return null;

    if (corValue.ValueReference is not ReturnValueManager.ReturnValueReference returnValueRef)
      return null;

    var (methodQualifiedName, sequencePoint) = returnValueRef.TryGetFunctionCallInfo(lifetime);
    // Without a sequence point there is no location to report, and a missing method name becomes
    // an empty string.
    if (sequencePoint == null)
      return null;

    return new SourceLocation(methodQualifiedName ?? string.Empty,
      sequencePoint.Document.Url,
      sequencePoint.StartLine, sequencePoint.StartColumn,
      sequencePoint.EndLine, sequencePoint.EndColumn);
  }
}
