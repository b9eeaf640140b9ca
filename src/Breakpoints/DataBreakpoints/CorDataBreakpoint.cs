namespace Mono.Debugging.Win32.Breakpoints.DataBreakpoints
{
  // A data breakpoint held in one of the four debug address registers.
  public class CorDataBreakpoint
  {
  }
}
