/*
 * Coordinates mixed managed and native debugging between the CLR debugging session and an LLDB
 * helper. SetUpMixedMode builds the shared threads tracker, events-processing thread and LLDB
 * helper commands, wires them into a command processor, and returns the handler for unmanaged
 * callbacks. Around each native step a CLR stepper is kept per thread, and stop events are cached
 * per thread and replayed on request. Continuing is a handshake with the IDE, tracked by a
 * continued flag, an aborted flag and a signal. Most public members assert that they run on the
 * session's main queued-task thread.
 */
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Debugger.Common.Util;
using JetBrains.Diagnostics;
using JetBrains.Interop.Windows.Declarations.Constants;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.Threading;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Win32.MixedMode.LLDBCommands;
using Mono.Debugging.Win32.Steppers.Impl;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.ThreadContexts;
using SharpGen.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mono.Debugging.Win32.MixedMode
{
  public class CorMixedModeHost : IMixedModeHost
  {
    private CorDebuggerSession mySession;
    private ILogger myLogger;
    private MixedModeEventsProcessingThread myMixedModeEventsProcessingThread;

    /// <summary>
    /// Holds one CLR stepper per native thread id. BeforeNativeStep adds an entry and
    /// AfterNativeStep removes it, and a second BeforeNativeStep while an entry is still present
    /// throws.
    /// </summary>
    private readonly Dictionary<ulong, ICorDebugStepper>
      myMixedSteppers = new Dictionary<ulong, ICorDebugStepper>();

    /// <summary>
    /// Exception code used in place of STATUS_BREAKPOINT when an unhandled-exception stop is
    /// forwarded to LLDB; while null, the breakpoint code is used.
    /// </summary>
    [CanBeNull]
    public DebugExceptionCode? UnHandledExceptionCode;

    private DebugActiveProcessLLDBCommand myDebugActiveProcessCommand;
    private SetBreakpointLLDBHelperCommand mySetBreakpointLldbHelperCommand;

    private MixedModeThreadsTracker myMixedModeThreadsTracker;

    private NativeThreadsStateHolder myNativeThreadsStateHolder;

    /// <summary>
    /// Deferred delivery of the last stop event, keyed by thread id. A newer stop on the same
    /// thread overwrites the older entry, and SendLastStopEvent runs the entry and then removes it.
    /// </summary>
    private readonly Dictionary<long, Action>
      myLastStopNativeEvents = new Dictionary<long, Action>();

    public long LLDBProcessId { get; private set; }

    /// <summary>
    /// Set when the session has continued but the IDE has not yet asked for it. SendSessionContinue
    /// consumes the flag and ContinueScheduled clears it.
    /// </summary>
    private readonly ViewableProperty<bool> myIsSessionContinued = new ViewableProperty<bool>(false);
    private bool myOperationsAborted;

    /// <summary>
    /// Fired when a continue is reported to the IDE; the argument is true when operations were not
    /// aborted beforehand.
    /// </summary>
    public readonly ISignal<bool> SignalContinueToIdea = new Signal<bool>();

    private bool myIsActiveNativeEvaluation;

    public CorMixedModeHost(CorDebuggerSession session, ILogger logger)
    {
      mySession = session;
      myLogger = logger;
    }

    public bool IsActiveNativeEvaluation
    {
      get { return myIsActiveNativeEvaluation; }
      set { myIsActiveNativeEvaluation = value; }
    }


    /// <summary>
    /// The tracker is created first because the events thread, the pause command and the state
    /// holder all take it. setThreadState is shared by the continue command and is also registered
    /// on its own. The memory mapper receives LLDBProcessId by value at this moment, so a later
    /// SetLLDBProcessId does not reach it.
    /// </summary>
    public UnManagedCallbackHandler SetUpMixedMode()
    {
      var memoryMapperManager =
        new MemoryMapperManager(LLDBProcessId);

      myMixedModeThreadsTracker = new MixedModeThreadsTracker(mySession,
        mySession.Logger.GetSublogger(typeof(MixedModeThreadsTracker).FullName));

      mySetBreakpointLldbHelperCommand = new SetBreakpointLLDBHelperCommand(mySession, myLogger);

      myMixedModeEventsProcessingThread =
        new MixedModeEventsProcessingThread(mySession, memoryMapperManager, myMixedModeThreadsTracker);

      myDebugActiveProcessCommand = new DebugActiveProcessLLDBCommand(mySession);

      myNativeThreadsStateHolder = new NativeThreadsStateHolder(myMixedModeThreadsTracker);

      var setThreadState = new SetThreadStateLLDBCommand(mySession, myLogger, myNativeThreadsStateHolder);

      ILLDBHelperCommand[] lldbHelperCommands = new ILLDBHelperCommand[]
      {
        myDebugActiveProcessCommand,
        new ContinueDebugEventLLDBCommand(mySession, myMixedModeEventsProcessingThread, setThreadState),
        new DetachLLDBCommand(myMixedModeEventsProcessingThread),
        new GetThreadNativeContext(mySession, myLogger),
        new PauseLLDBCommand(mySession, myMixedModeEventsProcessingThread, myMixedModeThreadsTracker),
        setThreadState,
        mySetBreakpointLldbHelperCommand,
        new SetThreadContextCommand(mySession),
        new HelpNativeStackWalk(mySession),
      };

      LLDBCommandsProcessor lldbCommandsProcessor = new LLDBCommandsProcessor(
        mySession,
        lldbHelperCommands, myLogger.GetSublogger(nameof(LLDBCommandsProcessor)),
        memoryMapperManager);

      // Registers the hook that re-enables native breakpoints disabled during an evaluation once
      // that evaluation ends.
      EnsureNativeDisabledBreakpointsWillBeRestoredAfterEvaluations();

      if (mySession is DesktopClrDebuggerSession)
        mySession.OnDebuggerOutput(false, "Mixed debugging is enabled");

      return new UnManagedCallbackHandler(myMixedModeEventsProcessingThread, myLogger.GetSublogger(nameof(UnManagedCallbackHandler)));
    }

    public void SetLLDBProcessId(long processId)
    {
      LLDBProcessId = processId;
    }

    /// <summary>
    /// Waits through the session's queued tasks for up to 15 seconds until the LLDB helper has
    /// delivered its debug-active-process request, and throws InvalidOperationException on timeout.
    /// </summary>
    public void WaitForLLDBAttachedToProcess()
    {
      using (myLogger.PerformanceCookie("Waiting for LLDB"))
        if (!mySession.QueuedTasks.WaitFor(() => myDebugActiveProcessCommand.RequestReceived(), TimeSpan.FromSeconds(15),
          QueuedDebuggerTaskType.DebuggerClientWork))
          throw new InvalidOperationException("Waiting for LLDB to attach to process timed out");
    }

    /// <summary>
    /// Only threads that exist and run managed code get a stepper; other threads return with
    /// nothing recorded. The stepper stops in unmanaged code and intercepts exception filters, and
    /// the step-into is issued while a continue-interceptor cookie is held.
    /// </summary>
    public void BeforeNativeStep(ulong threadId)
    {
      if (myMixedSteppers.TryGetValue(threadId, out _))
        throw new InvalidOperationException($"Mixed stepper is yet active for thread {threadId}");

      ICorDebugThread corDebugThread;
      bool gotThread = ICorDebugProcessEx.TryGetThreadIfExistsAndManaged(mySession.CorProcess, (int)threadId,
        out corDebugThread);

      if (!gotThread)
        return;

      ICorDebugStepper corDebugStepper;
      HResultsEx.AssertSucceeded(corDebugThread.CreateStepper(out corDebugStepper));

      myMixedSteppers[threadId] = corDebugStepper;

      HResultsEx.AssertSucceeded(corDebugStepper
        .SetUnmappedStopMask(CorDebugUnmappedStop.STOP_UNMANAGED));
      corDebugStepper.SetInterceptMask(CorDebugIntercept.INTERCEPT_EXCEPTION_FILTER);
      using (InterceptContinueCookie mixedStepFilter = mySession.CreateContinueInterceptorCookie())
        mySession.Stepper.StepInto(CorStepContext.CreateStepContext(mySession, CorThread.Create(corDebugThread), corDebugStepper));

      myLogger.Info("BeforeNativeStep completed");
    }

    /// <summary>
    /// Does nothing for threads without a recorded stepper. Otherwise it deactivates the stepper
    /// before dropping it, so the thread can step again.
    /// </summary>
    public void AfterNativeStep(uint threadId)
    {
      if (!myMixedSteppers.TryGetValue(threadId, out ICorDebugStepper _))
        return;

      ICorDebugStepper stepper = myMixedSteppers[threadId];
      HResultsEx.AssertSucceeded(stepper.Deactivate());
      myMixedSteppers.Remove(threadId);

    }

    /// <summary>
    /// Finds where unmanaged code called into managed code. A result is returned only when the
    /// active chain's reason is CHAIN_ENTER_MANAGED and its caller chain's reason is
    /// CHAIN_ENTER_UNMANAGED; the instruction pointer is then read from the caller chain's control
    /// context. Any other chain shape, or a thread that is not managed, gives null.
    /// </summary>
    public long? GetHighestUnmanagedFrameInstructionPointer(long threadId)
    {
      ICorDebugThread corDebugThread;
      bool gotThread = ICorDebugProcessEx.TryGetThreadIfExistsAndManaged(mySession.CorProcess, (int)threadId,
        out corDebugThread);

      if (!gotThread)
        return null;

      ICorDebugChain corDebugChain;
      HResultsEx.AssertSucceeded(corDebugThread.GetActiveChain(out corDebugChain));
      CorDebugChainReason reason;

      HResultsEx.AssertSucceeded(corDebugChain.GetReason(out reason));
      if (reason != CorDebugChainReason.CHAIN_ENTER_MANAGED)
        return null;

      ICorDebugChain callerChain;
      HResultsEx.AssertSucceeded(corDebugChain.GetCaller(out callerChain));
      CorDebugChainReason callerFrameReason;
      HResultsEx.AssertSucceeded(callerChain.GetReason(out callerFrameReason));
      if (callerFrameReason != CorDebugChainReason.CHAIN_ENTER_UNMANAGED)
        return null;

      var threadContext = mySession.CorContextProcessor.GetThreadContext(
        callerChain, ContextFlagsMask.CONTEXT_CONTROL);

      return (long?)threadContext.GetIp();
    }

    /// <summary>
    /// Requires a stopped process. The instruction pointer comes from the initial context of a new
    /// stack walk on the thread, and a thread that is missing or not managed yields false.
    /// </summary>
    public bool IsTransitionStubWhenNativeSteppingOnThread(long threadId)
    {
      if (ICorDebugProcessEx.IsRunning(mySession.CorProcess))
        throw new InvalidOperationException("Can't be called when session is running");

      ICorDebugThread corDebugThread;
      bool gotThread = ICorDebugProcessEx.TryGetThreadIfExistsAndManaged(mySession.CorProcess, (int)threadId,
        out corDebugThread);

      if (!gotThread)
        return false;
      ICorDebugStackWalk stackWalk;
      HResultsEx.AssertSucceeded(corDebugThread.QIStrong<ICorDebugThread3>().CreateStackWalk(out stackWalk));

      ulong instructionPointer = mySession.CorContextProcessor.GetThreadContext(
        stackWalk, ContextFlagsMask.CONTEXT_CONTROL).GetIp();

      return AddressIsTransitionStub(instructionPointer);
    }

    /// <summary>
    /// Asks the CLR process whether the address lies in a transition stub and traces the answer.
    /// </summary>
    public bool AddressIsTransitionStub(ulong instructionPointer)
    {
      int value;
      HResultsEx.AssertSucceeded(
        mySession.CorProcess.IsTransitionStub(instructionPointer, out value));
      myLogger.Trace($"{instructionPointer:x8} is a transition stub : {value.ToBool()}");

      return value.ToBool();
    }

    /// <summary>
    /// Events that are not stops return false and are left unhandled. A stop is not sent right
    /// away: it is stored for SendLastStopEvent. Unless a caller overrides it, the stop is also
    /// forwarded to LLDB for every break event except NativeStopBreakEvent; forwarding needs
    /// args.Thread.
    /// </summary>
    public bool HandleTargetEvent(Action<TargetEventArgs> sendEvent, TargetEventArgs args, bool? sendToLLDB = null)
    {
      if (!args.IsStopEvent)
        return false;

      sendToLLDB = sendToLLDB ?? !(args.BreakEvent is NativeStopBreakEvent);

      if (args.Thread == null)
        mySession.ThreadsManager.ResetActiveThread();

      // When the event carries no thread, the break event's thread-to-stop is used as the key. A
      // key of 0 is logged as an exception but is still stored.
      long eventThreadId = args.Thread?.Id ?? args.BreakEvent.ThreadIdToStop;

      if (eventThreadId == 0)
        myLogger.LogException(new ArgumentException("thread is 0"));

      myLogger.Trace($"Saved stop event for {eventThreadId} thread");

      // The closure captures sendEvent and args, so delivery can happen later on request.
      myLastStopNativeEvents[eventThreadId] = new Action(() =>
      {
        sendEvent(args);
      });

      if (sendToLLDB ?? false)
      {
        DEBUG_EVENT exceptionDebugEventFromThread;
        ICorDebugThread corDebugThread = ((IThread<ICorThread>)args.Thread.NotNull()).Thread.CorDebugThread;
        // Unhandled exceptions are forwarded with the stored code when one is set; every other
        // stop is forwarded as a STATUS_BREAKPOINT event with the last argument set to true.
        if (args.Type == TargetEventType.UnhandledException && UnHandledExceptionCode != null)
          exceptionDebugEventFromThread =
            CorMixedModeUtils.GetExceptionDebugEventFromThread(mySession, corDebugThread, UnHandledExceptionCode.Value, false);
        else
          exceptionDebugEventFromThread =
            CorMixedModeUtils.GetExceptionDebugEventFromThread(mySession, corDebugThread, DebugExceptionCode.STATUS_BREAKPOINT, true);

        myMixedModeEventsProcessingThread.AddSendStopEventToLLDB(exceptionDebugEventFromThread, false);
      }

      return true;
    }

    public void SuspendUserNativeThreadsForManagedEvaluation()
    {
      myNativeThreadsStateHolder.SuspendAllUserNativeThreadsForEvaluation();
    }

    public void ResumeSuspendedNativeThreadsForManagedEvaluation()
    {
      myNativeThreadsStateHolder.ResumeSuspendedNativeThreadsForEvaluation();
    }

    /// <summary>
    /// Works only inside an evaluation: the current evaluation info is peeked and asserted
    /// non-null. If LLDB fails to clear the breakpoint, false is returned and nothing is recorded.
    /// On success the address is saved so it is set again when the evaluation is removed.
    /// </summary>
    public bool DisableNativeBreakpoint(ulong address)
    {
      DebuggerSession<ICorValue>.EvaluationInfo evaluationInfo = mySession.EvaluationInfos.Peek()
        .NotNull("Disabling during evaluation is only supported");

      if (!mySetBreakpointLldbHelperCommand.Execute(new DotnetDebuggerRequest.SetBreakpoint
      {
        Address = address,
        Set = false,
      }))
        return false;

      evaluationInfo.DisabledNativeBreakpoints.Add(address);
      return true;
    }

    /// <summary>
    /// Reacts only to removal of an evaluation info; additions and updates are ignored. It drains
    /// the removed evaluation's disabled addresses and asks LLDB to set each one again, ignoring
    /// each result.
    /// </summary>
    void EnsureNativeDisabledBreakpointsWillBeRestoredAfterEvaluations()
    {
      mySession.EvaluationInfos.Advise(mySession.Lifetime, ev =>
      {
        mySession.QueuedTasks.AssertMainThread();

        if (ev.Kind != AddUpdateRemove.Remove)
          return;

        var disabledNativeBreakpoints = ev.OldValue.NotNull().DisabledNativeBreakpoints;
        while (!disabledNativeBreakpoints.IsEmpty())
        {
          var address = disabledNativeBreakpoints.Take();
          mySetBreakpointLldbHelperCommand.Execute(new DotnetDebuggerRequest.SetBreakpoint
          {
            Address = address,
            Set = true,
          });
        }
      });
    }

    /// <summary>
    /// A thread with no saved stop sends nothing. Remove runs in either case, so a stop event is
    /// delivered at most once.
    /// </summary>
    public void SendLastStopEvent(long threadId)
    {
      mySession.QueuedTasks.AssertMainThread();

      myLogger.Trace($"SendLastStopEvent from {threadId} thread");

      if (myLastStopNativeEvents.TryGetValue(threadId, out Action sendEvent))
        sendEvent();

      myLastStopNativeEvents.Remove(threadId);
    }

    /// <summary>
    /// A second call before the IDE asks for the continue only logs, leaving the flag set.
    /// </summary>
    public void SaveSessionContinued()
    {
      mySession.QueuedTasks.AssertMainThread();

      if (myIsSessionContinued.Value)
      {
        myLogger.Trace("Continue was already reported but not yet requested by Idea");
        return;
      }

      myLogger.Trace("Saved the session continued event");
      myIsSessionContinued.Value = true;
    }

    /// <summary>
    /// A repeated call logs an error but still sets the flag, which SendSessionContinue later
    /// resets.
    /// </summary>
    public void SaveOperationsAborted()
    {
      mySession.QueuedTasks.AssertMainThread();

      if (myOperationsAborted)
      {
        myLogger.Error("Operations aborted already");
      }

      myLogger.Trace("Paused context has been terminated, ongoing operations have been aborted");
      myOperationsAborted = true;
    }

    /// <summary>
    /// If a continue is already recorded, the signal fires immediately; otherwise it fires on the
    /// next change of the flag. Both paths clear both flags after firing. Example: aborted = true
    /// and continued = true gives Fire(false) and resets both flags; without a prior abort, an
    /// error is logged first and Fire(true) follows.
    /// </summary>
    public void SendSessionContinue()
    {
      mySession.QueuedTasks.AssertMainThread();

      myLogger.Trace("Sending the session continue event");
      if (!myOperationsAborted)
      {
        myLogger.Error(
          "Idea hasn't aborted Debugger.Worker operations and hasn't reset the paused context. It may result in Debugger.Worker proceeding on calculations when process is continued that may cause incorrect process state");
      }

      if (myIsSessionContinued.Value)
      {
        myIsSessionContinued.Value = false;
        SignalContinueToIdea.Fire(!myOperationsAborted);
        myOperationsAborted = false;
        return;
      }

      myLogger.Trace("Waiting for session continue event");
      // Runs once on the next change of the flag and does not inspect newVal.
      myIsSessionContinued.Change.AdviseOnce(mySession.Lifetime, newVal =>
      {
        myLogger.Trace("Received session continue");
        myIsSessionContinued.Value = false;
        SignalContinueToIdea.Fire(!myOperationsAborted);
        myOperationsAborted = false;
      });
    }

    /// <summary>
    /// Discards a continue that was recorded but not requested, so the next SendSessionContinue
    /// waits for a fresh continue instead of firing at once.
    /// </summary>
    public void ContinueScheduled()
    {
      mySession.QueuedTasks.AssertMainThread();

      if (!myIsSessionContinued.Value)
        return;

      myLogger.Info("Reset continue that IDEA hasn't requested");
      myIsSessionContinued.Value = false;
    }


  }
}
