/*
 * Handles a request to continue from a native debug event, and accepts only the continue or
 * exception-not-handled status. If the thread-state command is inactive, it just queues the
 * continue on the events processing thread. If that command needs handling, it posts work to the
 * session main thread and blocks until the work finishes. That work applies the thread state,
 * continues the scheduled Cor side, queues the continue and resets the command. In any other state
 * nothing is queued, and every accepted call returns true.
 */
using System;
using System.Linq;
using System.Threading;

using JetBrains.Interop.WinApi;
using Constants = JetBrains.Interop.WinApi.Constants;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
    public class ContinueDebugEventLLDBCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.ContinueDebugEvent, bool>
    {
        private readonly CorDebuggerSession mySession;
        private readonly MixedModeEventsProcessingThread myProcessingThread;
        private readonly SetThreadStateLLDBCommand mySetThreadStateLLDBCommand;

        public ContinueDebugEventLLDBCommand(
            CorDebuggerSession session,
            MixedModeEventsProcessingThread processingThread,
            SetThreadStateLLDBCommand setThreadStateLLDBCommand)
        {
            mySession = session;
            myProcessingThread = processingThread;
            mySetThreadStateLLDBCommand = setThreadStateLLDBCommand;
        }

        public override bool RequiresMainThread => false;

        public override bool Execute(DotnetDebuggerRequest.ContinueDebugEvent arg)
        {
            var statusToSend = arg.ContinueStatus;

			// Any other status throws before any state is touched.
			if (!new[]{Constants.DebugContinueStatus.Continue, Constants.DebugContinueStatus.ExceptionNotHandled}.Contains(statusToSend))
				throw new ArgumentException("ContinueStatus must be DBG_CONTINUE or DBG_EXCEPTION_NOT_HANDLED");

			if (mySetThreadStateLLDBCommand.IsNotActive())
			{
				myProcessingThread.AddLLDBContinueFromDebugEvent();
			}
			else if (mySetThreadStateLLDBCommand.NeedsHandling())
			{
				// The calling thread is not the main thread, so it waits on this event; disposal
				// happens only after WaitOne returns, which is after Set.
				using var finished = new ManualResetEvent(initialState: false);
				mySession.QueuedTasks.QueueRuntimeEventToMainThread(nameof(ContinueDebugEventLLDBCommand), () =>
				{
					mySetThreadStateLLDBCommand.Handle();
					mySession.MixedModeHost.AsCor().ContinueScheduled();
					myProcessingThread.AddLLDBContinueFromDebugEvent();
					// Reset runs after the continue is queued, so the command is cleared only once
					// this event's state has been applied.
					mySetThreadStateLLDBCommand.Reset();
					finished.Set();
				});
				finished.WaitOne();
			}

			return true;
		}
    }
}
