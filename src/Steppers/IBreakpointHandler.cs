using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Steppers
{
  public enum HandleBreakpointResult
  {
    NotApplicable,
    Handled,
    ContinueExecution
  }

  // Session components offered every breakpoint hit before it is reported as a user stop.
  public interface IBreakpointHandler
  {
    HandleBreakpointResult TryHandleBreakpoint(ICorThread thread, ICorDebugBreakpoint breakpoint);
  }
}
