using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.RuntimeHandlesManager;

namespace Mono.Debugging.Win32.Evaluation.NewGen
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeValuesStorage : RuntimeValuesStorage<ICorDebugValue>
  {
    public CorRuntimeValuesStorage(ILogger logger) : base(logger)
    {
    }
    
    /// <summary>
    /// Returning false tells the base storage the value was not kept; ICorDebugValue reference
    /// counting releases it instead.
    /// </summary>
    protected override bool TryAddByIdInternal(IStackFrame stackFrame, ICorDebugValue value, string id = null)
    {
      // Evaluation via ICorDebug is fast enough, so there's no need to store values in runtime.
      // ICorDebugValue is reference counted, so we will automatically get rid of the values.
      return false;
    }

    /// <summary>
    /// No-op because TryAddByIdInternal never stores anything to remove.
    /// </summary>
    protected override void RemoveValue(IStackFrame stackFrame, int index)
    {
    }
  }
}
