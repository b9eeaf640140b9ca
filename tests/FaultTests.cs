/*
 * Checks that disposing a default-constructed EvalEventsUnadvise completes without throwing.
 */
using Mono.Debugging.Win32;
using Xunit;

namespace Tests
{
  public class FaultTests
  {
    [Fact]
    public void DisposingDefaultEvalEventsUnadviseDoesNothing()
    {
      new CorDebuggerSession.EvalEventsUnadvise().Dispose();
    }
  }
}
