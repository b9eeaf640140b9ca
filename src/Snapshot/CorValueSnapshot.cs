using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.Snapshot
{
  // Stands for a value of an exception-trace frame: such values are no longer in the process.
  public sealed class CorValueSnapshot : ICorValue
  {
    public static readonly CorValueSnapshot Instance = new CorValueSnapshot();

    private CorValueSnapshot() { }

    public ICorDebugValue Value => null;
  }
}
