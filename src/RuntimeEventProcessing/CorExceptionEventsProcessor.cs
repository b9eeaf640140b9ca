/*
 * Handles CLR debugger exception callbacks for a session and decides whether the debuggee should
 * stop on a matching catchpoint. OnException2 skips first-chance events and exceptions raised
 * during evaluations that are not meant to stop. Catch-handler-found and unhandled events go
 * through catchpoint lookup, user-code checks and handler-kind rules. When a stop is chosen, it
 * resets session state and raises a target event. Separately, UnwindThreadException intercepts a
 * thread's current exception and waits, by pumping queued tasks, for the unwind callback that
 * OnExceptionUnwind2 forwards through a shared signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Platform.Interop.WinApi.Constants;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.ObjectId;
using Mono.Debugging.Evaluation;
using Mono.Debugging.ExternalProviders;
using Mono.Debugging.Threading;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CallStacks.Exceptions;
using Mono.Debugging.Win32.CorDebugEval;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.RuntimeEventProcessing
{
	[DebuggerSessionComponent(typeof(CorDebuggerType))]
	public class CorExceptionEventsProcessor
	{
		private static readonly ILogger ourLogger = Logger.GetLogger<CorExceptionEventsProcessor>();

		private readonly Lifetime myLifetime;
		private readonly CorDebuggerSession mySession;
		private readonly Win32.CorDebugThreadTools.ICorStackWalker myStackWalker;
		/// <summary>
		/// Written only by OnExceptionUnwind2 and observed by the one-shot subscription in
		/// UnwindThreadException; this is how the wait there learns that the unwind finished.
		/// </summary>
		private readonly ISignal<CorExceptionUnwind2EventArgs> myOnExceptionUnwind2=new Signal<CorExceptionUnwind2EventArgs>();

		[Injected]
		internal CorExternalCodeInfoProvider ExternalCodeInfoProvider { get; set; }

		[Injected]
		internal IOutputAssembliesProvider OutputAssembliesProvider { get; set; }

		[Injected]
		public IBreakpointsManager BreakpointsManager { get; protected internal set; }

		[Injected]
		internal CorExceptionFramesProvider CorExceptionFramesProvider { get; set; }

		public CorExceptionEventsProcessor(Lifetime lifetime, ILogger logger, CorDebuggerSession session)
		{
			myLifetime = lifetime;
			mySession = session;
			// The walker matches the session's debug kind and is used only to build trace output
			// in TraceExceptionStacks.
			myStackWalker = session.StackWalkerFactory.CreateStackWalker(mySession.DebugKind.ToWalkerType());
		}

		/// <summary>
		/// The result is carried in e.Continue: it stays false only when ShouldBreakOnException
		/// returns true, and every other path, including a thrown exception, resumes the process.
		/// </summary>
		public void OnException2(CorException2EventArgs e)
		{
			ourLogger.Info($"OnException2, event type = {e.EventType}, offset = {e.Offset}, frame = {e.Frame}");

			TraceExceptionStacks(e.Thread, e.Frame);

			// During an evaluation that must not stop on breakpoints, the exception is logged and
			// the process resumed so the evaluation can finish.
			if (mySession.IsEvaluating && !mySession.NeedStopOnBreakpoint)
			{
				ourLogger.Warn($"Exception happens on evaluation under lock, continue.");
				ourLogger.Warn($"Current evaluations: [{string.Join(", ", mySession.EvaluationInfos.Select(info => info.EvalDescription))}]");
				e.Continue = true;
				return;
			}

			// Cleared before the check so the stopped state holds if a break is chosen; the false
			// and failure paths fall through to resetting it to true below.
			e.Continue = false;
			try
			{
				if (ShouldBreakOnException(e))
					return;
			}
			catch (Exception ex)
			{
				ourLogger.Error(ex, "Failed to execute OnException2. Resume process");
			}

			e.Continue = true;
		}

		/// <summary>
		/// Does nothing unless trace logging is on, and swallows its own failures so logging can
		/// never change how the event is handled.
		/// </summary>
		private void TraceExceptionStacks(ICorDebugThread corDebugThread, [CanBeNull] ICorDebugFrame selectedFrame)
		{
			if (!ourLogger.IsTraceEnabled())
				return;

			try
			{
				var sb = new StringBuilder();
				sb.AppendLine();
				sb.AppendCorStack(mySession, myStackWalker, corDebugThread, selectedFrame);

				if (corDebugThread != null)
				{
					corDebugThread.GetCurrentException(out var exceptionValue);
					if (exceptionValue != null)
					{
						var exceptionReference = exceptionValue.QI<ICorDebugReferenceValue>();
						var unwrappedExceptionValue = exceptionReference?.Dereference();

						// The second address is that of the dereferenced object and prints empty
						// when the value is not a reference.
						sb.AppendLine($"---Exception object (0x{exceptionValue.GetAddress():X8}, 0x{unwrappedExceptionValue?.GetAddress()}) frames---");
						sb.AppendStackTraceFromExceptionValue(mySession, exceptionValue);
					}
				}

				ourLogger.Trace(sb.ToString());
			}
			catch (Exception e)
			{
				ourLogger.LogExceptionSilently(e);
			}
		}

		public void OnExceptionUnwind2(CorExceptionUnwind2EventArgs e)
		{
			ourLogger.Trace($"OnExceptionUnwind2, type: {e.EventType}, flags: {e.Flags}");
			myOnExceptionUnwind2.Fire(e);
		}

		/// <summary>
		/// Intercepts the current exception at the active frame, resumes only this thread, then
		/// waits up to 5 seconds for the unwind callback; failures are logged, not rethrown.
		/// </summary>
		public void UnwindThreadException(ICorDebugThread corDebugThread)
		{
			try
			{
				var exception = corDebugThread.GetCurrentException();
				if (exception == null)
					return;

				var corDebugThread2 = corDebugThread.QI<ICorDebugThread2>();
				var corDebugFrame = corDebugThread.GetActiveFrame();
				if (corDebugThread2 != null && corDebugFrame != null)
				{
					ourLogger.Info("Intercepting exception");
					if (!HResultHelpers.SUCCEEDED(corDebugThread2.InterceptCurrentException(corDebugFrame)))
						throw new NotSupportedException("Could not intercept current exception");

					bool ready = false;

					// Subscribes before the thread is resumed so the callback cannot be missed;
					// returning true ends the subscription after the first event, and Continue =
					// false keeps the process stopped after the unwind.
					myOnExceptionUnwind2
						.AdviseUntil(myLifetime, unwind2EventArgs =>
						{
							unwind2EventArgs.Continue = false;
							ready = true;
							return true;
						});

					var id = corDebugThread.GetThreadId();

					var waitTimeout = TimeSpan.FromSeconds(5);
					mySession.ThreadsManager.ContinueSingleThreadWithTimeStamp(
						mySession.ThreadsManager.GetThreadById(id));
					// The thread has run code, so cached handles and threads are refreshed.
					mySession.ResetTimeStampHandlesAndThreads();
					mySession.ObjectIdManager.RefreshHandles();
					// Pump returns false on timeout; that case is only traced and the method
					// returns normally.
					if (!mySession.QueuedTasks.Pump(() => ready, waitTimeout,
												 QueuedDebuggerTaskType.DebuggerUnwindException))
						ourLogger.Trace($"Failed to wait OnExceptionUnwind2 for: {waitTimeout}");
				}
			}
			catch (Exception e)
			{
				ourLogger.Error(e, "Failed to unwind exception");
			}
		}

		/// <summary>
		/// First-chance events never break; only catch-handler-found and unhandled events reach the
		/// catchpoint checks, and any other type throws, which OnException2 treats as continue.
		/// </summary>
		private bool ShouldBreakOnException(CorException2EventArgs e)
		{
			switch (e.EventType)
			{
				case CorDebugExceptionCallbackType.DEBUG_EXCEPTION_FIRST_CHANCE:
				case CorDebugExceptionCallbackType.DEBUG_EXCEPTION_USER_FIRST_CHANCE:
					ourLogger.Trace("First chance event. Continue");
					return false;
				case CorDebugExceptionCallbackType.DEBUG_EXCEPTION_CATCH_HANDLER_FOUND:
					break;
				case CorDebugExceptionCallbackType.DEBUG_EXCEPTION_UNHANDLED:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			var corDebugThread = e.Thread;
			if (corDebugThread == null)
			{
				ourLogger.Error("CorException2EventArgs should contain information about thread");
				return false;
			}

			var corDebugValue = corDebugThread.GetCurrentException();
			if (corDebugValue == null)
			{
				ourLogger.Error("Can't get current exception");
				return false;
			}

			var exceptionInfo = CorExceptionFramesProvider.AddExceptionTraceInfo(corDebugThread, corDebugValue);

			var threadId = corDebugThread.GetThreadId();

			var args = GetTargetStoppedArgsForException(e, corDebugThread, corDebugValue, exceptionInfo);
			if (args == null)
				return false;
			// The stopping thread is recorded only when a stop actually happens.
			exceptionInfo.StoppedOnThread = threadId;
			OnExceptionBreak(args, e);
			return true;
		}

		private void OnExceptionBreak(TargetEventArgs args, CorThreadEventArgs e)
		{
			e.Continue = false;
			OnExceptionBreak(args,
							 mySession.ThreadsManager.GetThread(CorThread.Create(e.Thread)));
		}

		/// <summary>
		/// Fires OnBreakOnEvaluation when stops are wanted but this is not an evaluation-on-break;
		/// then resets handles, deactivates steppers and makes the thread active before publishing
		/// the event.
		/// </summary>
		private void OnExceptionBreak(TargetEventArgs args,
									  IThread<ICorThread> thread)
		{
			if (mySession.NeedStopOnBreakpoint && !mySession.IsEvalOnBreak)
			{
				mySession.OnBreakOnEvaluation.Fire();
			}

			mySession.ResetTimeStampHandlesAndThreads();
			mySession.Stepper.DeactivateAll();
			mySession.ThreadsManager.SetActiveThread(thread);
			args.Process = mySession.GetProcessInfo();
			args.Thread = thread;
			mySession.OnTargetEvent(args);
		}

		private bool ExceptionOccursInUserCode(CorException2EventArgs e)
		{
			var frame = TryGetActiveFrame(e);
			// Only IsExternalCode counts as outside user code; every other frame info value is
			// treated as user code.
			var occurInUserCode = ExternalCodeInfoProvider.GetFrameInfo(frame) != ExternalCodeInfo.IsExternalCode;
			ourLogger.Trace($"Exception occurs in user code = {occurInUserCode}");
			return occurInUserCode;
		}

		[CanBeNull]
		private ICorFrame TryGetActiveFrame(CorEventArgs e)
		{
			try
			{
				return e.Thread?.GetActiveFrame()?.ToCorFrame(mySession.DebugKind);
			}
			catch (Exception exception)
			{
				ourLogger.Error(exception, "Failed to get active frame");
				return null;
			}
		}

		[CanBeNull]
		private TargetEventArgs GetTargetStoppedArgsForException(CorException2EventArgs e, [NotNull] ICorDebugThread corDebugThread, [NotNull] ICorDebugValue currentException,
																 ExceptionTraceInfo exceptionInfo)
		{
			var exceptionType = currentException.GetExactType();
			var catchpoint = GetCatchpoint(exceptionType);
			if (catchpoint == null)
			{
				ourLogger.Trace("Catchpoint is null, continue.");
				return null;
			}
			// Computed once and stored in exceptionInfo through the assignment inside ??, so a
			// later event reusing this info skips the frame lookup.
			var exceptionOccursInUserCode = exceptionInfo.ThrownFromUserCode ?? (bool)(exceptionInfo.ThrownFromUserCode = ExceptionOccursInUserCode(e));
			var invalidReason = catchpoint.ValidateCatchpointSourceAndHandlerConditions(exceptionOccursInUserCode);
			if (!string.IsNullOrEmpty(invalidReason))
			{
				ourLogger.Trace(invalidReason);
				return null;
			}

			var thread = mySession.ThreadsManager.GetThread(CorThread.Create(corDebugThread));

			// Catch-handler-found events pass e.Frame and e.Offset as the handler frame and its IL
			// offset.
			if (e.EventType != CorDebugExceptionCallbackType.DEBUG_EXCEPTION_UNHANDLED)
			{
				return GetArgsForHandledException(exceptionOccursInUserCode, catchpoint, thread, exceptionType, e.Frame, e.Offset, e.IsInsideBreakForUserUnhandledException,
												  exceptionInfo);
			}

			return GetArgsForUnhandledException(exceptionOccursInUserCode, catchpoint, thread, exceptionInfo);
		}

		private TargetEventArgs GetArgsForHandledException(bool exceptionOccursInUserCode, Catchpoint catchpoint,
														   IThread<ICorThread> thread, [NotNull] ICorDebugType exceptionType, [CanBeNull] ICorDebugFrame handlerFrame, int handlerIlOffset,
														   bool isInsideBreakForUserUnhandledException, ExceptionTraceInfo exceptionInfo)
		{
			ourLogger.Trace("Catchpoint for handled exception = " + catchpoint + ", is in user code = " + exceptionOccursInUserCode);

			// Falls back to the thread's active frame when the event has no handler frame.
			var corFrame = (handlerFrame ?? thread.Thread.CorDebugThread.GetActiveFrame()).ToCorFrame(mySession.DebugKind);
			if (corFrame == null)
			{
				ourLogger.Trace("Both handler frame and active frame are null, continue.");
				return null;
			}

			// True when no earlier handler decision exists or the earlier one stopped; example:
			// first event HasValue is false, so true; if that event does not stop, the flag stays
			// false and the next handler event gets false.
			exceptionInfo.DontShowExceptionFrames = !exceptionInfo.StoppedOnPreviousCatchHandler.HasValue ||
													exceptionInfo.StoppedOnPreviousCatchHandler.Value;
			exceptionInfo.StoppedOnPreviousCatchHandler = false;

			ExceptionHandlerFrameKind exceptionHandlerFrameKind;
			// When the catchpoint breaks for both user and other handlers, the async MoveNext
			// special case is skipped.
			var continueIfFound = catchpoint.BreakIfHandledByUserCode && catchpoint.BreakIfHandledByOtherCode;
			if (isInsideBreakForUserUnhandledException)
			{
				exceptionHandlerFrameKind = ExceptionHandlerFrameKind.NonUserCode;
			}
			else if (!continueIfFound && corFrame.InCompilerGeneratedAsyncMoveNextCatchHandler(mySession, handlerIlOffset))
			{
				// A compiler-generated async catch handler counts only for the Main state machine,
				// where the real handler is probably user code awaiting the task.
				if (!corFrame.IsMainStateMachine(mySession))
				{
					ourLogger.Trace("Exception handled by non-Main async move next generated catch handler. Continue");
					return null;
				}

				exceptionHandlerFrameKind = ExceptionHandlerFrameKind.ProbablyUserCodeHandlerOfAwaitedTask;
			}
			else
			{
				exceptionHandlerFrameKind = corFrame.IsUserCodeHandlerFrame(mySession, ExternalCodeInfoProvider)
												? ExceptionHandlerFrameKind.UserCode
												: ExceptionHandlerFrameKind.NonUserCode;
			}

			var typeName = exceptionType.GetMetadataType(mySession).FullName.NormalizeTypeName();
			// The top frame is passed lazily, so the call stack is read only if the condition
			// needs it.
			if (catchpoint.ShouldContinueOnHandledCatchpoint(exceptionHandlerFrameKind, ourLogger, mySession, () => thread.CallStack.TopFrame, typeName))
			{
				ourLogger.Trace("Catchpoint is disabled or doesn't have break condition fulfilled, continue.");
				return null;
			}

			// All five conditions must hold to skip: output assemblies are known, the handler is
			// non-user code, processing outside my code is off, and no user frame precedes the
			// handler frame.
			if (OutputAssembliesProvider.HasOutputProjectAssemblies() &&
				!isInsideBreakForUserUnhandledException &&
				exceptionHandlerFrameKind == ExceptionHandlerFrameKind.NonUserCode &&
				!mySession.Options.ProcessExceptionsOutsideMyCode.Value &&
				!FrameUtil.HasUserCodeFramesBefore(thread.Thread.CorDebugThread,
												   corFrame.GetCorDebugFrame(), mySession,
												   ExternalCodeInfoProvider))
			{
				ourLogger.Trace("Exception is not in user code, call stack does not contain user code.");
				return null;
			}

			if (exceptionHandlerFrameKind == ExceptionHandlerFrameKind.NonUserCode && !isInsideBreakForUserUnhandledException)
			{
				// In such a case, exception handler will be processed later, in the
				// same thread with BreakOnUserUnhandledException event, so we'll have two exception break events. 1 - OnException2,
				// 2 - OnBreakForUserUnhandledException. To avoid this, wee need are skipping catchpoints
				// of non user code in methods marked by [DebuggerNonUserCodeAttribute]
				var methodSpecification = corFrame.GetFunction().GetMethodInfo(mySession);
				if (methodSpecification != null)
				{
					if (methodSpecification.AreUserUnhandledExceptionsDisabled())
					{
						ourLogger.Trace("User unhandled exceptions are disabled for method, continue.");
						return null;
					}
				}
			}

			// Marks that this handler caused a stop; the next handler or unhandled event reads it
			// to set DontShowExceptionFrames.
			exceptionInfo.StoppedOnPreviousCatchHandler = true;
			// The second argument says whether the handler frame is user code.
			return new ExceptionTargetEventArgs(TargetEventType.TargetExceptionThrown, exceptionHandlerFrameKind == ExceptionHandlerFrameKind.UserCode, exceptionOccursInUserCode, catchpoint.ExceptionName)
			{
				Thread = thread,
				Process = mySession.GetProcessInfo()
			};
		}

		private TargetEventArgs GetArgsForUnhandledException(bool exceptionOccursInUserCode, Catchpoint catchpoint, IThread<ICorThread> thread,
															 ExceptionTraceInfo exceptionInfo)
		{
			// A true result means the catchpoint should not break here, so the event continues.
			if (catchpoint.VerifyBreakActionOnHit())
			{
				ourLogger.Trace("Catchpoint for unhandled exception is disabled, continue.");
				return null;
			}
			if (!catchpoint.BreakIfUnhandled)
			{
				ourLogger.Trace("Catchpoint for unhandled exception doesn't have break condition fulfilled: BreakIfUnhandled is false, continue.");
				return null;
			}
			// Frames are hidden only when no catch-handler decision has been recorded for this
			// exception.
			exceptionInfo.DontShowExceptionFrames = !exceptionInfo.StoppedOnPreviousCatchHandler.HasValue;

			ourLogger.Trace("Catchpoint for unhandled exception = " + catchpoint + ", in user code = " + exceptionOccursInUserCode);
			return new ExceptionTargetEventArgs(TargetEventType.TargetUnhandledExceptionThrown, false, exceptionOccursInUserCode, catchpoint.ExceptionName)
			{
				Thread = thread,
				Process = mySession.GetProcessInfo()
			};
		}

		/// <summary>
		/// Picks the enabled catchpoint closest to the exact type: exact matches always qualify,
		/// base-type matches only with IncludeSubclasses; example: chain [ArgumentNullException,
		/// ArgumentException, SystemException, Exception, Object] with subclass catchpoints for
		/// Exception and ArgumentException gives indexes 3 and 1, so ArgumentException wins.
		/// </summary>
		[CanBeNull]
		private Catchpoint GetCatchpoint([NotNull] ICorDebugType exceptionType)
		{
			var breakpoints = BreakpointsManager.GetCatchpoints().ToArray();
			if (breakpoints.IsEmpty())
				return null;

			var exceptions = GetCurrentExceptionWithBaseTypes(exceptionType);
			if (exceptions.Count == 0)
				return null;

			return breakpoints
				.Where(cp => cp.Enabled && (cp.IncludeSubclasses && exceptions.Contains(cp.ExceptionName.NormalizeTypeName()) || exceptions[0] == cp.ExceptionName.NormalizeTypeName()))
				.OrderBy(cp =>
				{
					var i = exceptions.IndexOf(cp.ExceptionName.NormalizeTypeName());
					return i < 0
						? int.MaxValue
						: i;
				}).FirstOrDefault();

		}

		[NotNull]
		[ItemNotNull]
		private IList<string> GetCurrentExceptionWithBaseTypes([NotNull] ICorDebugType exceptionType)
		{
			var types = new List<string>();
			// Walks base types until GetBase yields null; a failed HRESULT asserts. Index 0 is
			// always the exact type, and names are normalized the same way as catchpoint names for
			// comparison.
			for (var currentType = exceptionType; currentType != null; currentType.GetBase(out currentType).AssertSucceeded("Could not get the Base Type of a Type."))
			{
				types.Add(currentType.GetMetadataType(mySession).FullName.NormalizeTypeName());
			}
			return types;
		}
	}
}
