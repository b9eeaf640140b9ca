using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorDebugThreadTools;

namespace Mono.Debugging.Win32
{
  public static class StackWalkerTypeEx
  {
    // Without a live runtime there are no chains to enumerate, so the stack-walk API is used.
    public static StackWalkerType ToWalkerType(this DebuggerOptions.DebugKind kind) =>
      kind == DebuggerOptions.DebugKind.VMLessSymbols ? StackWalkerType.Dump : StackWalkerType.Live;
  }
}
