/*
 * Handles an LLDB pause request by queueing work to the session's main thread and reporting
 * success at once, before that work runs. The queued work stops the debuggee and builds a
 * breakpoint exception event for a chosen thread. The mixed-mode events processing thread then
 * sends that event to LLDB as a stop.
 */
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Constants;
using JetBrains.Interop.Windows.Declarations.Constants;
using JetBrains.Util;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public class PauseLLDBCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.Pause, long>
  {
    private CorDebuggerSession mySession;
    private MixedModeEventsProcessingThread myProcessingThread;
    private MixedModeThreadsTracker myThreadsTracker;

    public PauseLLDBCommand(CorDebuggerSession session, MixedModeEventsProcessingThread processingThread,
      MixedModeThreadsTracker threadsTracker)
    {
      mySession = session;
      myProcessingThread = processingThread;
      myThreadsTracker = threadsTracker;
    }

    /// <summary>
    /// Call this method only if you are sure that argument are supported.
    /// </summary>
    public override long Execute(DotnetDebuggerRequest.Pause arg)
    {
      mySession.QueuedTasks.QueueUserRequestToMainThread("PauseLLDBCommand", () =>
      {
        DEBUG_EVENT ev;

        if (mySession.IsManagedRuntimeLoaded)
        {
          // A running managed session is stopped through the session itself, and no event is built
          // or sent here.
          if (mySession.IsRunning)
          {
            mySession.Stop();
            return;
          }

          // Prefers the active managed thread and falls back to the first known one; the assertion
          // states that a thread must exist once the runtime is loaded.
          var thread = mySession.ThreadsManager.ActiveThread?.Thread.CorDebugThread ??
                       mySession.ThreadsManager.Threads.FirstOrDefault().AssertNotNull("At least one thread should exist when managed runtime loaded").Thread.CorDebugThread;
          ev = CorMixedModeUtils.GetExceptionDebugEventFromThread(mySession, thread,
            DebugExceptionCode.EXCEPTION_BREAKPOINT, true);
        }
        else
        {
          if (ICorDebugProcessEx.IsRunning(mySession.CorProcess))
          {
            mySession.CorProcess.Stop(0);
          }

          // Before the managed runtime loads, the thread comes from the native threads tracker;
          // First throws if it reports none.
          var firstThreadId = myThreadsTracker.GetNativeThreads().First();
          ev = CorMixedModeUtils.GetExceptionDebugEventFromThread(mySession, (uint) firstThreadId,
            DebugExceptionCode.EXCEPTION_BREAKPOINT, true);
        }

        myProcessingThread.AddSendStopEventToLLDB(ev, true);
      });

      return NTSTATUS.STATUS_SUCCESS;
    }

    /// <summary>
    /// No main-thread requirement, since Execute queues its own work there.
    /// </summary>
    public override bool RequiresMainThread => false;
  }
}
