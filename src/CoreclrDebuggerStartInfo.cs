using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Debugger.CorApi.Pinvoke;


namespace Mono.Debugging.Win32 {
  /// <summary>
  /// Represents a DebuggerStartInfo for CoreClr runtime.
  /// </summary>
  public class CoreClrDebuggerStartInfo : DebuggerStartInfo, IRuntimeExecution {
    /// <summary>
    /// Both properties can be set after construction and default to false and null.
    /// </summary>
    public bool IsExecuteAsIs { get; set; }
    public CoreClrDebugFiles CoreClrDebugFiles { get; set; }
  }
}
