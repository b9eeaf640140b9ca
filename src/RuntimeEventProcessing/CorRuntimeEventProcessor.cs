using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.CorFunctionDeOptimizer;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Steppers;
using Mono.Debugging.Win32.Steppers.Impl;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.RuntimeEventProcessing
{
  // Handles the runtime's callbacks on the main thread. A handler clears Continue when the process
  // is to stay stopped, or when it has already resumed the process itself.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeEventProcessor
  {
    private const uint CORDEBUG_JIT_ENABLE_ENC = 7;
    private readonly CorDebuggerSession mySession;
    private readonly Lazy<IEnumerable<IBreakpointHandler>> myBreakpointHandlers;
    private readonly Lazy<IEnumerable<ICorLibLoadListener>> myCorLibLoadListeners;

    public CorRuntimeEventProcessor(CorDebuggerSession session, Lazy<IEnumerable<IBreakpointHandler>> breakpointHandlers,
      Lazy<IEnumerable<ICorLibLoadListener>> corLibLoadListeners)
    {
      mySession = session;
      myBreakpointHandlers = breakpointHandlers;
      myCorLibLoadListeners = corLibLoadListeners;
    }

    [Injected] public ICorFunctionDeOptimizeScheduler DeOptimizeScheduler { get; protected internal set; }

    public ISignal<FrameIPChangeArg> OnFrameIPChanged { get; } = new Signal<FrameIPChangeArg>();

    public void FrameIPChanged(FrameIPChangeArg arg) => OnFrameIPChanged.Fire(arg);

    // The runtime raises CreateProcess once it is loaded in the debuggee (mixed mode tells native-only stops by it).
    public void OnCreateProcess(CorProcessEventArgs e) => mySession.IsManagedRuntimeLoaded = true;

    public void OnCreateAppDomain(CorAppDomainEventArgs e) => mySession.AppDomainsManager.GetOrCreateAppDomainInfo(e.AppDomain);

    public void OnModuleLoad(CorModuleEventArgs e)
    {
      var moduleInfo = mySession.AppDomainsManager.GetOrCreateModuleInfo(e.Module);
      // user code (a module with symbols) is where Just My Code steps stop; Edit and Continue needs it compiled for EnC
      if (moduleInfo.Symbols != null && e.Module.QI<ICorDebugModule2>() is { } module2)
      {
        if (mySession.Options.EditAndContinueEnabled)
          module2.SetJITCompilerFlags(CORDEBUG_JIT_ENABLE_ENC);
        module2.SetJMCStatus(true, 0, null);
      }
      if (moduleInfo.IsCorLib)
        foreach (var listener in myCorLibLoadListeners.Value)
          listener.OnCorLibLoaded(moduleInfo);
    }

    public void OnCreateThread(CorThreadEventArgs e)
    {
    }

    // The runtime's custom notification is how a thread reports a cross-thread dependency of an evaluation.
    public void OnCustomNotification(CorCustomNotificationEventArgs e) =>
      mySession.CrossThreadDependencyNotified.Fire(CorThread.Create(e.Thread));

    public void OnBreakpoint(CorBreakpointEventArgs e)
    {
      var thread = CorThread.Create(e.Thread);
      foreach (var handler in myBreakpointHandlers.Value)
      {
        switch (handler.TryHandleBreakpoint(thread, e.Breakpoint))
        {
          case HandleBreakpointResult.Handled:
            e.Continue = false;
            return;
          case HandleBreakpointResult.ContinueExecution:
            return;
        }
      }

      var breakEvent = mySession.BreakpointsManager.GetBreakpoint(e.Breakpoint);
      // a method breakpoint with a hit handler lets the process go on; one without stops as a breakpoint does
      if (breakEvent is MethodBreakpoint { OnHit: not null } methodBreakpoint)
      {
        methodBreakpoint.OnHit(thread, e.Breakpoint, methodBreakpoint);
        return;
      }
      // a breakpoint of the debugger's own that its handler let pass (e.g. an async resume of another state machine)
      if (breakEvent == null)
        return;

      e.Continue = false;
      Stop(thread, TargetEventType.TargetHitBreakpoint, breakEvent);
    }

    public void OnStepComplete(CorStepCompleteEventArgs e)
    {
      // Either the stepper resumes the process itself or the session stops here.
      e.Continue = false;
      var thread = CorThread.Create(e.Thread);
      var frame = e.Thread.GetActiveFrame()?.ToCorFrame(mySession.DebugKind);
      var methodInfo = frame is ICorIlFrame ilFrame ? ilFrame.GetFunction().GetMethodInfo(mySession) : null;
      var stepper = mySession.Stepper;
      // a method stepped into runs unoptimized from its next call on where the option asks for it
      if (e.StepReason == CorDebugStepReason.STEP_CALL && frame is ICorIlFrame entered)
        DeOptimizeScheduler.DeOptimizeOrQueueUntilProcessSynchronized(entered.GetFunction(),
          mySession.AppDomainsManager.GetOrCreateModuleInfo(entered.GetFunction().GetModule()));
      if (e.StepReason == CorDebugStepReason.STEP_RETURN)
        Values.CorReturnValues.Record(mySession, e.Thread, mySession.ThreadsManager.GetThread(thread).CallStack.TopFrame);
      if (stepper.OnStepComplete(thread, new CorAfterStepState(thread, frame, e.StepReason, methodInfo),
            t => CorStepContext.CreateStepContext(mySession, t, stepper.GetTempStepper(t)),
            mySession.ThreadsManager.GetThread(thread).CallStack.TopFrame))
        Stop(thread, TargetEventType.TargetStopped, null);
    }

    public void OnException2(CorException2EventArgs e) => mySession.CorExceptionEventsProcessor.OnException2(e);

    public void OnExceptionUnwind2(CorExceptionUnwind2EventArgs e) => mySession.CorExceptionEventsProcessor.OnExceptionUnwind2(e);

    // Evaluations are waited for on the main thread, so their events are passed on at once.
    public void OnEvalComplete(CorEvalEventArgs e)
    {
      e.Continue = false;
      foreach (var sink in mySession.GetSinks())
        sink.OnComplete(this, e);
    }

    public void OnEvalException(CorEvalEventArgs e)
    {
      e.Continue = false;
      foreach (var sink in mySession.GetSinks())
        sink.OnException(this, e);
    }

    // The runtime could not handle an event of the process: the session ends as after an unrecoverable error.
    public void OnDebuggerError(CorDebuggerErrorEventArgs e)
    {
      e.Continue = false;
      mySession.TerminateOnUnrecoverableError(new TargetExitedErrorReport());
    }

    // An exited process is not continued, and its ICorDebug may be terminated.
    public void OnProcessExit(CorProcessEventArgs e)
    {
      e.Continue = false;
      mySession.SetCanTerminateCorDebug();
      OnProcessExit(0, null, false);
    }

    // A fatal exit is one the debugger decided on after an unrecoverable error.
    public void OnProcessExit(int exitCode, [CanBeNull] TargetExitedErrorReport report, bool isFatal)
    {
      mySession.NotifyExitDuringEvalIfNeeded();
      mySession.OnTargetEvent(new TargetEventArgs(TargetEventType.TargetExited) { ExitCode = exitCode });
    }

    private void Stop(ICorThread thread, TargetEventType type, [CanBeNull] BreakEvent breakEvent)
    {
      mySession.ThreadsManager.ProcessState.Value = new CorProcessState(false);
      mySession.ThreadsManager.SetActiveThread(thread);
      mySession.OnTargetEvent(new TargetEventArgs(type) { Thread = mySession.ThreadsManager.ActiveThread, BreakEvent = breakEvent });
    }
  }
}
