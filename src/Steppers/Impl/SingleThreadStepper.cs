/*
 * Holds a step on the thread that started it. Before each step in, step over or step out, the
 * thread's id is stored. When a step completes and the EnableSingleThreadStepper option is on, a
 * completion on any other thread is answered with ContinueExecution, so execution does not stop
 * there. A completion on the stored thread, or any completion while the option is off, returns
 * ContinueBreaking.
 */
using JetBrains.Diagnostics;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Steppers.Impl
{
    [DebuggerSessionComponent(typeof(CorDebuggerType))]
    public class SingleThreadStepper: IStepListener<ICorThread, CorStepContext>,
        IStepHandler<ICorThread, CorAfterStepState, CorStepContext>
    {
        private static readonly ILogger ourLog = Logger.GetLogger<SingleThreadStepper>();
        private readonly CorDebuggerSession mySession;
        /// <summary>
        /// Written by BeforeStep and read in TryStepComplete; it stays 0 until the first step
        /// starts.
        /// </summary>
        private long myThreadId;

        public SingleThreadStepper(CorDebuggerSession session)
        {
            mySession = session;
        }

        public void BeforeStepInto(CorStepContext stepContext)
        {
            BeforeStep(stepContext.GetThreadId());
        }

        public void BeforeStepOut(CorStepContext stepContext)
        {
            BeforeStep(stepContext.GetThreadId());
        }

        public void BeforeStepOver(CorStepContext stepContext)
        {
            BeforeStep(stepContext.GetThreadId());
        }

        /// <summary>
        /// Smart step into and debugger breaks leave the stored thread id unchanged.
        /// </summary>
        public void BeforeSmartStepInto(SmartStepIntoInfo smartStepIntoInfo)
        {
        }

        public void OnDebuggerBreak()
        {
        }
        
        private void BeforeStep(long threadId)
        {
            ourLog.WhenTrace()?.Log($"{nameof(BeforeStep)}");
            myThreadId = threadId;
        }

        public int Priority => 5000;

        public StepHandleResult TryStepComplete(CorAfterStepState state, ThreadSteppingState threadSteppingState)
        {
            var isEnabled = mySession.Options.EnableSingleThreadStepper;
            // When the option is off this handler never holds a step back, whichever thread
            // completed it.
            if (!isEnabled || state.GetThreadId() == myThreadId)
            {
                ourLog.WhenTrace()?.Log($"{nameof(TryStepComplete)} isEnabled: {isEnabled} " + nameof(StepHandleResult.ContinueBreaking));
                return StepHandleResult.ContinueBreaking;
            }
            
            ourLog.WhenTrace()?.Log($"{nameof(TryStepComplete)} isEnabled: {isEnabled} " + nameof(StepHandleResult.ContinueExecution));
            // The completion came from a thread other than the one that started the step, so
            // execution continues instead of stopping there.
            return StepHandleResult.ContinueExecution;
        }
    }

}
