using System;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32.RuntimeEventProcessing
{
  // Receives the runtime's callbacks on the runtime's thread and runs their handling on the main
  // thread, waiting for it, since the callback continues the process only after it returns.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeEventsReceiver : ICorManagedCallbackReceiver
  {
    private readonly CorDebuggerSession mySession;
    private readonly CorRuntimeEventProcessor myProcessor;

    public CorRuntimeEventsReceiver(CorDebuggerSession session, CorRuntimeEventProcessor processor)
    {
      mySession = session;
      myProcessor = processor;
    }

    // A failed handling is logged; the process is still continued as the event says, so it doesn't hang stopped.
    private void OnMainThread<T>(T e, Action<T> handler) where T : CorEventArgs => mySession.QueuedTasks.Invoke(() =>
    {
      try
      {
        handler(e);
      }
      catch (Exception ex)
      {
        mySession.HandleException(ex);
      }
      if (e.Continue)
        mySession.ThreadsManager.ForgetThreads();
    });

    public void OnBreakpoint(CorBreakpointEventArgs e) => OnMainThread(e, myProcessor.OnBreakpoint);
    public void OnStepComplete(CorStepCompleteEventArgs e) => OnMainThread(e, myProcessor.OnStepComplete);
    public void OnException2(CorException2EventArgs e) => OnMainThread(e, myProcessor.OnException2);
    public void OnExceptionUnwind2(CorExceptionUnwind2EventArgs e) => OnMainThread(e, myProcessor.OnExceptionUnwind2);
    public void OnEvalComplete(CorEvalEventArgs e) => myProcessor.OnEvalComplete(e);
    public void OnEvalException(CorEvalEventArgs e) => myProcessor.OnEvalException(e);
    public void OnCreateProcess(CorProcessEventArgs e) => OnMainThread(e, myProcessor.OnCreateProcess);
    public void OnProcessExit(CorProcessEventArgs e) => OnMainThread(e, myProcessor.OnProcessExit);
    public void OnCreateAppDomain(CorAppDomainEventArgs e) => OnMainThread(e, myProcessor.OnCreateAppDomain);
    public void OnModuleLoad(CorModuleEventArgs e) => OnMainThread(e, myProcessor.OnModuleLoad);
    public void OnCreateThread(CorThreadEventArgs e) => OnMainThread(e, myProcessor.OnCreateThread);
    public void OnCustomNotification(CorCustomNotificationEventArgs e) => OnMainThread(e, myProcessor.OnCustomNotification);
    public void OnDebuggerError(CorDebuggerErrorEventArgs e) => OnMainThread(e, myProcessor.OnDebuggerError);
  }
}
