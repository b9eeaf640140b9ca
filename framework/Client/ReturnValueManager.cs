using System.Collections.Generic;
using Debugger.Common.ManagedSymbols;
using JetBrains.Lifetimes;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Client
{
  // The values returned by the calls that the last step stepped over or out of; cleared when the debuggee resumes.
  [DebuggerSessionComponent]
  public class ReturnValueManager
  {
    private readonly List<ReturnValueReference> myReturnValues = new();

    public IReadOnlyList<ReturnValueReference> ReturnValues => myReturnValues;

    public void AddReturnValue(ReturnValueReference reference) => myReturnValues.Add(reference);

    public void ClearReturnValueInfo() => myReturnValues.Clear();

    // A back end's reference to a returned value also records the call it came from.
    public class ReturnValueReference
    {
      public ReturnValueReference(string methodQualifiedName, IManagedSequencePoint callSite)
      {
        MethodQualifiedName = methodQualifiedName;
        CallSite = callSite;
      }

      public string MethodQualifiedName { get; }
      public IManagedSequencePoint CallSite { get; }

      public (string methodQualifiedName, IManagedSequencePoint sequencePoint) TryGetFunctionCallInfo(Lifetime lifetime) =>
        (MethodQualifiedName, CallSite);
    }
  }
}
