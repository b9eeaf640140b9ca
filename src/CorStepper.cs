/*
 * Drives managed stepping on ICorDebug threads. It caches one stepper per thread and one temporary
 * stepper per thread, in two separate dictionaries. The public entry points require an active
 * thread, wrap its cached stepper in a CorStepContext, and pass that context to the base Stepper,
 * which calls back into the DoStep overrides. Just My Code stays on unless stepping into external
 * sources is both requested and supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Steppers.Impl;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using JetBrains.Util;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorStepper : Stepper<ICorThread, CorAfterStepState, CorStepContext>
  {
    /// <summary>
    /// Outside mixed mode the stepper does not stop in unmapped code. Mixed mode sessions use
    /// STOP_UNMANAGED so stepping can also halt in native code.
    /// </summary>
    public const CorDebugUnmappedStop DefaultUnmappedStopMask = CorDebugUnmappedStop.STOP_NONE;
    public const CorDebugUnmappedStop MixedModeUnmappedStopMask = CorDebugUnmappedStop.STOP_UNMANAGED;

    public CorDebuggerSession Session { get; }

    /// <summary>
    /// Holds the steppers created by GetStepper, keyed by thread, and reuses them across steps
    /// until OnDeactivateThread removes them.
    /// </summary>
    private readonly Dictionary<ICorThread, ICorDebugStepper> mySteppers = new Dictionary<ICorThread, ICorDebugStepper>();
    private readonly Dictionary<ICorThread, ICorDebugStepper> myTempSteppers = new Dictionary<ICorThread, ICorDebugStepper>();

    public CorStepper(CorDebuggerSession session, ILogger logger)
      : base(logger, session, EqualityComparer<ICorThread>.Default)
    {
      Session = session;
    }

    /// <summary>
    /// The stepper is created lazily and then cached. The JMC flag is set again on every call,
    /// because a cached stepper may be reused for a step that needs a different isJmc value.
    /// </summary>
    private ICorDebugStepper GetStepper(ICorThread thread, bool isJmc)
    {
      if (!mySteppers.TryGetValue(thread, out var stepper))
      {
        stepper = thread.CorDebugThread.CreateStepper();
        HResultsEx.AssertSucceeded(
          stepper.SetUnmappedStopMask(
            Session.IsMixedMode
              ? MixedModeUnmappedStopMask
              : DefaultUnmappedStopMask),
          "stepper.SetUnmappedStopMask (CorDebugUnmappedStop.STOP_NONE)");
        mySteppers[thread] = stepper;
      }

      if (!Session.IsMixedMode)
      {
        // JMC is never set in mixed mode. If the stepper does not expose ICorDebugStepper2, the
        // query yields null and the flag is skipped.
        var stepper2 = stepper.QI<ICorDebugStepper2>();
        stepper2?.SetJMC(isJmc);
      }
      return stepper;
    }

    /// <summary>
    /// Does the same creation and stop-mask setup as GetStepper but leaves JMC untouched, and keeps
    /// its steppers apart from mySteppers.
    /// </summary>
    internal ICorDebugStepper GetTempStepper(ICorThread thread)
    {
      if (myTempSteppers.TryGetValue(thread, out var stepper))
        return stepper;

      stepper = thread.CorDebugThread.CreateStepper();
      HResultsEx.AssertSucceeded(
        stepper.SetUnmappedStopMask(
          Session.IsMixedMode
            ? MixedModeUnmappedStopMask
            : DefaultUnmappedStopMask),
        "stepper.SetUnmappedStopMask (CorDebugUnmappedStop.STOP_NONE)");
      myTempSteppers[thread] = stepper;

      return stepper;
    }

    protected override void DoStepInto(CorStepContext stepContext)
    {
      DoStep(stepContext.Stepper, true);
    }

    protected override void DoStepOver(CorStepContext stepContext)
    {
      DoStep(stepContext.Stepper, false);
    }

    protected override void DoStepOut(CorStepContext stepContext)
    {
      using (var stepOutInMixedMode = new StepOutInMixedModeCookie(stepContext))
      {
        stepContext.Stepper.StepOut_();
      }

      ThreadsManager.ContinueWithTimeStamp();
    }

    protected override void TryLeaveIgnoredFrame(CorStepContext stepContext)
    {
      // A single range from offset 0 to uint.MaxValue covers the whole current function. The step
      // therefore completes only once execution leaves that frame, and calls may be stepped into.
      stepContext.Stepper.StepRange(true, new[] { new COR_DEBUG_STEP_RANGE { startOffset = 0, endOffset = uint.MaxValue } });
      ThreadsManager.ContinueWithTimeStamp();
    }

    private void DoStep(ICorDebugStepper stepper, bool isInto)
    {
      stepper.Step(isInto);
      ThreadsManager.ContinueAllThreadsWithTimeStamp();
    }

    private void StepOut(ICorThread thread)
    {
      // isJmc is true unless external source debugging is enabled and also supported. For example,
      // with the option on but a Windows x64 runtime older than .NET 9, isJmc is true.
      var stepContext = CorStepContext.CreateStepContext(Session, thread, GetStepper(thread, isJmc: !Session.Options.EnableExternalSourceDebug || !IsSteppingIntoExternalSourcesSupported(thread)));

      base.StepOut(stepContext);
    }

    private void Step(ICorThread thread, bool isInto)
    {
      var stepContext = CorStepContext.CreateStepContext(Session, thread, GetStepper(thread, isJmc: !Session.Options.EnableExternalSourceDebug || !IsSteppingIntoExternalSourcesSupported(thread)));

      if (isInto)
        StepInto(stepContext);
      else
        StepOver(stepContext);
    }

    protected virtual ICorThread[] GetActiveThreads()
    {
      return mySteppers.Keys.Union(myTempSteppers.Keys).ToArray();
    }

    protected override void OnDeactivateThread(ICorThread thread)
    {
      if (!mySteppers.TryGetValue(thread, out var stepper))
        return;
      stepper.DeactivateIfNeeded();
      mySteppers.Remove(thread);
    }

    public void StepOutActiveThread()
    {
      if (ActiveThread == null)
        throw new InvalidOperationException("Active thread was not set");
      StepOut(ActiveThread);
    }

    public void StepActiveThread(bool isInto)
    {
      if (ActiveThread == null)
        throw new InvalidOperationException("Active thread was not set");
      Step(ActiveThread, isInto);
    }

    /// <summary>
    /// Only Windows x64 processes are checked against the runtime version, and any other platform
    /// or architecture counts as supported. If the active frame's module or its runtime version
    /// cannot be resolved, a warning is logged and the check reports unsupported. Otherwise it
    /// passes for versions at or above NET_9_VERSION.
    /// </summary>
    private bool IsSteppingIntoExternalSourcesSupported(ICorThread thread)
    {
      if (PlatformUtil.RuntimePlatform != JetBrains.HabitatDetector.JetPlatform.Windows ||
          ProcessorUtil.ProcessArchitecture != JetBrains.HabitatDetector.JetArchitecture.X64)
      {
        return true;
      }

      var corFrame = thread.CorDebugThread.GetActiveFrame().ToCorFrame(Session.DebugKind);

      var module = corFrame?.GetFunction()?.GetModule();
      if (module == null)
      {
        Logger.Warn("Unable to get AppDomain Id that is required for stepping into external sources support check");
        return false;
      }

      var version = Session.AppDomainsManager.GetRuntimeVersion(module.GetAssembly().GetAppDomain().GetID());
      if (version == null)
      {
        Logger.Warn("Unable to get runtime version that is required for stepping into external sources support check");
        return false;
      }

      return version >= RuntimeVersionUtil.NET_9_VERSION;
    }
  }
}
