namespace Mono.Debugging.Win32.MixedMode
{
  public partial class MixedModeEventsProcessingThread
  {
    // Marks the items of the events queue: Windows debug events and requests from LLDB.
    private interface IEvent
    {
    }
  }
}
