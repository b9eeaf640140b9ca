using System;

namespace Mono.Debugging.Debugee
{
  // The runtime the debuggee runs on, known once its core library has loaded.
  public class DebugeeRuntime
  {
    public bool IsCoreClr { get; set; } = true;
    public Version Version { get; set; }
  }
}
