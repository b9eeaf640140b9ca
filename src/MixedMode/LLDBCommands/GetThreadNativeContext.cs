/*
 * Returns a thread's full register context for an LLDB request. Threads the runtime does not own
 * are read directly from the process. Runtime threads are read through a stack walk, after the
 * walk skips a top internal frame on exception. Each path falls back to an empty context of the
 * process bitness on one specific HRESULT. SendRequest passes the result to the memory mapper only
 * when it is a 64-bit or WOW64 context.
 */
using System;
using System.Runtime.InteropServices;

using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.UI.Interop;
using JetBrains.Util;

using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.WOW64;
using Mono.Debugging.Win32.ThreadContexts.X64;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
    public class GetThreadNativeContext : LLDBHelperCommandBase<DotnetDebuggerRequest.GetThreadContext, IContext>
    {
        private readonly CorDebuggerSession mySession;
        private readonly ILogger myLogger;

        public GetThreadNativeContext(CorDebuggerSession session, ILogger logger)
        {
            mySession = session;
            myLogger = logger;
        }

        public override IContext Execute(DotnetDebuggerRequest.GetThreadContext arg)
        {
            // A zeroed struct of the matching bitness, returned instead of failing on the expected
            // errors below.
            IContext defaultContext = ContextProcessorUtils.Is64Bit(mySession.CorContextProcessor) ? default(Context64) : default(ContextWOW64);
            if (ICorDebugProcessEx.IsNotRuntimeThread(mySession.CorProcess, (int)arg.ThreadId))
			{
				try
				{
					return mySession.CorContextProcessor.GetThreadContext(
						(uint)arg.ThreadId,
						mySession.CorProcess,
						mask: ContextFlagsMask.CONTEXT_ALL).NotNull();
				}
				catch (COMException e) when (e.HResult == unchecked((int)0x80070057))
				{
					// Only this one HRESULT becomes an empty context; any other COM error
					// propagates to the caller.
					myLogger.Warn(
						$"Exception when getting thread context for ${arg.ThreadId} thread. " +
						$"Returning empty context, error: {e.Message}.");
					return defaultContext;
				}
            }
            else
            {
                // AssertSucceeded fails if the runtime cannot return a thread object for this id.
                HResultsEx.AssertSucceeded(mySession.CorProcess.GetThread((int)arg.ThreadId, out var corDebugThread));
                var hr = corDebugThread.QueryInterface<ICorDebugThread3>().CreateStackWalk(out var stackWalk);
				// Only this HRESULT yields the empty context; any other result goes on to the
				// walk.
				if (hr == unchecked((int)0x8013132D))
                {
                    return defaultContext;
                }
                else
				{
					// The walk is moved before reading, so the context comes from the frame it
					// points at afterwards.
					CorMixedModeUtils.WalkToSkipTopInternalFrameOnException(mySession, corDebugThread, stackWalk);

                	return mySession.CorContextProcessor.GetThreadContext(stackWalk, mask: ContextFlagsMask.CONTEXT_ALL);
                }
            }
        }

        /// <summary>
        /// Objects of any other type are ignored, so no answer context is set for them.
        /// </summary>
        public override void SendRequest(object arg, MemoryMapperManager manager)
        {
            if (arg is Context64 context64)
            {
                manager.SetAnswerContext(context64);
            }
            else if (arg is ContextWOW64 contextWoW64)
            {
                manager.SetAnswerContext(contextWoW64);
            }
        }
    }
}
