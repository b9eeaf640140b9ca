// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop.Eventing): the event args
// of the managed callback (ICorDebugManagedCallback) and the sink that forwards the callback to a receiver.
using System;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop.Eventing
{
  public class CorEventArgs : EventArgs
  {
    public CorEventArgs(ICorDebugController controller) { Controller = controller; }
    public ICorDebugController Controller { get; }
    public bool Continue { get; set; } = true;
    public virtual ICorDebugThread Thread => null;
  }

  public class CorProcessEventArgs : CorEventArgs
  {
    public CorProcessEventArgs(ICorDebugProcess process) : base(process) { }
  }

  public class CorDebuggerErrorEventArgs : CorProcessEventArgs
  {
    public CorDebuggerErrorEventArgs(ICorDebugProcess process, int errorHR, uint errorCode) : base(process)
    {
      ErrorHR = errorHR;
      ErrorCode = errorCode;
    }

    public int ErrorHR { get; }
    public uint ErrorCode { get; }
  }

  public class CorThreadEventArgs : CorEventArgs
  {
    public CorThreadEventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread) : base(appDomain)
    {
      myThread = thread;
    }

    private readonly ICorDebugThread myThread;
    public override ICorDebugThread Thread => myThread;
  }

  public class CorException2EventArgs : CorThreadEventArgs
  {
    public CorException2EventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugFrame frame, int offset,
      CorDebugExceptionCallbackType eventType, uint flags) : base(appDomain, thread)
    {
      Frame = frame;
      Offset = offset;
      EventType = eventType;
      Flags = flags;
    }

    public ICorDebugFrame Frame { get; }
    public int Offset { get; }
    public CorDebugExceptionCallbackType EventType { get; }
    public uint Flags { get; }
    public bool IsInsideBreakForUserUnhandledException { get; set; }
  }

  public class CorExceptionUnwind2EventArgs : CorThreadEventArgs
  {
    public CorExceptionUnwind2EventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread,
      CorDebugExceptionUnwindCallbackType eventType, uint flags) : base(appDomain, thread)
    {
      EventType = eventType;
      Flags = flags;
    }

    public CorDebugExceptionUnwindCallbackType EventType { get; }
    public uint Flags { get; }
  }

  public class CorAppDomainEventArgs : CorEventArgs
  {
    public CorAppDomainEventArgs(ICorDebugProcess process, ICorDebugAppDomain appDomain) : base(process)
    {
      AppDomain = appDomain;
    }

    public ICorDebugAppDomain AppDomain { get; }
  }

  public class CorModuleEventArgs : CorEventArgs
  {
    public CorModuleEventArgs(ICorDebugAppDomain appDomain, ICorDebugModule module) : base(appDomain)
    {
      Module = module;
    }

    public ICorDebugModule Module { get; }
  }

  public class CorBreakpointEventArgs : CorThreadEventArgs
  {
    public CorBreakpointEventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugBreakpoint breakpoint)
      : base(appDomain, thread) { Breakpoint = breakpoint; }

    public ICorDebugBreakpoint Breakpoint { get; }
  }

  public class CorStepCompleteEventArgs : CorThreadEventArgs
  {
    public CorStepCompleteEventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugStepper stepper,
      CorDebugStepReason reason) : base(appDomain, thread)
    {
      Stepper = stepper;
      StepReason = reason;
    }

    public ICorDebugStepper Stepper { get; }
    public CorDebugStepReason StepReason { get; }
  }

  public class CorCustomNotificationEventArgs : CorThreadEventArgs
  {
    public CorCustomNotificationEventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread) : base(appDomain, thread) { }
  }

  public class CorEvalEventArgs : CorThreadEventArgs
  {
    public CorEvalEventArgs(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugEval eval) : base(appDomain, thread)
    {
      Eval = eval;
    }

    public ICorDebugEval Eval { get; }
  }

  // What the session does with each managed callback; the sink continues the process afterwards unless the handler
  // cleared Continue.
  public interface ICorManagedCallbackReceiver
  {
    void OnBreakpoint(CorBreakpointEventArgs e);
    void OnStepComplete(CorStepCompleteEventArgs e);
    void OnException2(CorException2EventArgs e);
    void OnExceptionUnwind2(CorExceptionUnwind2EventArgs e);
    void OnEvalComplete(CorEvalEventArgs e);
    void OnEvalException(CorEvalEventArgs e);
    void OnCreateProcess(CorProcessEventArgs e);
    void OnProcessExit(CorProcessEventArgs e);
    void OnCreateAppDomain(CorAppDomainEventArgs e);
    void OnModuleLoad(CorModuleEventArgs e);
    void OnCreateThread(CorThreadEventArgs e);
    void OnCustomNotification(CorCustomNotificationEventArgs e);
    void OnDebuggerError(CorDebuggerErrorEventArgs e);
  }

  public sealed class ManagedCallbackEventSink : ComObject, ICorDebugManagedCallback
  {
    private readonly ICorManagedCallbackReceiver myReceiver;

    public ManagedCallbackEventSink(ICorManagedCallbackReceiver receiver) { myReceiver = receiver; }

    private static void Dispatch<T>(T e, Action<T> handler) where T : CorEventArgs
    {
      handler(e);
      if (e.Continue && e.Controller != null)
        Marshal.ThrowExceptionForHR(e.Controller.Continue(0));
    }

    public void OnBreakpoint(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugBreakpoint breakpoint) =>
      Dispatch(new CorBreakpointEventArgs(appDomain, thread, breakpoint), myReceiver.OnBreakpoint);

    public void OnStepComplete(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugStepper stepper, CorDebugStepReason reason) =>
      Dispatch(new CorStepCompleteEventArgs(appDomain, thread, stepper, reason), myReceiver.OnStepComplete);

    public void OnException2(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugFrame frame, int offset,
      CorDebugExceptionCallbackType eventType, uint flags) =>
      Dispatch(new CorException2EventArgs(appDomain, thread, frame, offset, eventType, flags), myReceiver.OnException2);

    public void OnExceptionUnwind2(ICorDebugAppDomain appDomain, ICorDebugThread thread, CorDebugExceptionUnwindCallbackType eventType, uint flags) =>
      Dispatch(new CorExceptionUnwind2EventArgs(appDomain, thread, eventType, flags), myReceiver.OnExceptionUnwind2);

    public void OnEvalComplete(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugEval eval) =>
      Dispatch(new CorEvalEventArgs(appDomain, thread, eval), myReceiver.OnEvalComplete);

    public void OnEvalException(ICorDebugAppDomain appDomain, ICorDebugThread thread, ICorDebugEval eval) =>
      Dispatch(new CorEvalEventArgs(appDomain, thread, eval), myReceiver.OnEvalException);

    public void OnCreateProcess(ICorDebugProcess process) => Dispatch(new CorProcessEventArgs(process), myReceiver.OnCreateProcess);

    // The process is gone after its exit callback, so there is nothing to continue.
    public void OnProcessExit(ICorDebugProcess process) => myReceiver.OnProcessExit(new CorProcessEventArgs(process));

    public void OnCreateAppDomain(ICorDebugProcess process, ICorDebugAppDomain appDomain) =>
      Dispatch(new CorAppDomainEventArgs(process, appDomain), myReceiver.OnCreateAppDomain);

    public void OnModuleLoad(ICorDebugAppDomain appDomain, ICorDebugModule module) =>
      Dispatch(new CorModuleEventArgs(appDomain, module), myReceiver.OnModuleLoad);

    public void OnCreateThread(ICorDebugAppDomain appDomain, ICorDebugThread thread) =>
      Dispatch(new CorThreadEventArgs(appDomain, thread), myReceiver.OnCreateThread);

    public void OnCustomNotification(ICorDebugThread thread, ICorDebugAppDomain appDomain) =>
      Dispatch(new CorCustomNotificationEventArgs(appDomain, thread), myReceiver.OnCustomNotification);

    // The process is in a state it can't go on from after the runtime's error, so it is not continued.
    public void OnDebuggerError(ICorDebugProcess process, int errorHR, uint errorCode) =>
      myReceiver.OnDebuggerError(new CorDebuggerErrorEventArgs(process, errorHR, errorCode));
  }
}
