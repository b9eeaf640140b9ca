/*
 * Drives a .NET runtime debuggee through the ICorDebug COM interfaces and adapts it to the generic
 * debugger session: it initializes ICorDebug, attaches to or finishes the process, and routes
 * continue, stop, step, set-next-statement and Edit and Continue requests to injected managers.
 * Expression evaluation goes through RuntimeInvoke, which prefers the interpreter when target
 * invokes are forbidden and falls back to it on selected evaluation failures. The session shares
 * the ICorDebug and process objects, both set once, plus a locked set of evaluation event sinks
 * that EvalEventsUnadvise registers and removes. ICorDebug termination waits for a flag that is
 * set on detach or from outside before Terminate is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Debugger.Common;
using Debugger.Common.Breakpoints;
using Debugger.Common.CorApi.Extensions;
using Debugger.Common.CorDebug;
using Debugger.Common.CorDebug.Native;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.ManagedSymbols.UnmangedSymbols;
using Debugger.Common.MetadataAndPe.Framework;
using Debugger.Common.PathResolution;
using Debugger.Common.Samples;
using Debugger.Common.Utils;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Dotnet.ManagedEnv;
using JetBrains.Util.InterruptableReadProcess;
using JetBrains.Util.InvokeChildProcess;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.Client.ObjectId;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen;
using Mono.Debugging.Evaluation.NewGen.DotNetCore;
using Mono.Debugging.Evaluation.NewGen.Utils;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Soft;
using Mono.Debugging.Threading;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.MixedMode;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.RuntimeEventProcessing;
using Mono.Debugging.Win32.Steppers.Impl;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Values;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Collections.Viewable;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;

namespace Mono.Debugging.Win32
{
  public abstract class CorDebuggerSession : DebuggerSession<ICorValue>
  {
    /// <summary>
    /// Well-known runtime and OS switches, added by GetEnvVariables: the first turns off the
    /// Windows debug heap for a process started under a debugger, the next two enable Edit and
    /// Continue on .NET Framework and .NET, and the last two stop use of NGen and ReadyToRun
    /// precompiled code.
    /// </summary>
    protected const string NoDebugHeapEnv = "_NO_DEBUG_HEAP";
    protected const string COMPLUS_FORCEENC = "COMPLUS_FORCEENC";
    protected const string DOTNET_MODIFIABLE_ASSEMBLIES = "DOTNET_MODIFIABLE_ASSEMBLIES";
    protected const string COMPLUS_ZapDisable = "COMPLUS_ZapDisable";
    protected const string COMPLUS_ReadyToRun = "COMPLUS_ReadyToRun";

    private readonly object debugLock = new object();
    private readonly object terminateLock = new object();
    public ISignal<ICorThread> CrossThreadDependencyNotified { get; } = new Signal<ICorThread>();
    
    public readonly IViewableProperty<uint> DebuggerRegisteredAndProcessIdAvailable = new WriteOnceProperty<uint>();
    /// <summary>
    /// Reference-identity set of evaluation sinks; Sinks does not override equality, so registering
    /// the same pair of handlers twice gives two entries.
    /// </summary>
    private readonly HashSet<EvalEventsUnadvise.Sinks> _onEvalSinks = new HashSet<EvalEventsUnadvise.Sinks>();
    public readonly ICorContextProcessor CorContextProcessor = ContextProcessors.GetContextProcessor();

    protected CorDebuggerSession(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider, IRazorFilePathResolverManager razorPathResolverManager, 
      IStackWalkerFactory stackWalkerFactory)
      : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, DebugSymbolsKind.ManagedSymbols)
    {
      // The remapping manager is created here, not injected, so it exists before any injected
      // member runs; Dispose is tied to the session lifetime.
      StackWalkerFactory = stackWalkerFactory;
      RazorPathResolverManager = razorPathResolverManager;
      ActiveStatementsRemappingManager = new ActiveStatementsRemappingManager();
      lifetime.OnTermination(Dispose);
    }

    protected override IManagedSymbolReaderFactory CreateSymbolReaderFactory()
    {
      return new SymManagedReaderFactory(Lifetime, PdbSearcher, PathResolutionManager, FileExistenceCache);
    }

    public abstract bool IsNetCore { get; }

    protected abstract override void OnRun([NotNull] DebuggerStartInfo startInfo);

    protected ICorDebug CorDebug { get; private set; }
    
    /// <summary>
    /// Runs when the session lifetime terminates. It pumps OnCancel tasks for up to 5000 ms until
    /// canTerminateCorDebug is set, and only then calls Terminate and drops both COM references; on
    /// timeout they are kept and ICorDebug is not terminated.
    /// </summary>
    private void Dispose()
    {
      CorDebugUtil.AssertMTA();
      if (CorDebug != null)
      {
        if (!QueuedTasks.Pump(() => canTerminateCorDebug, TimeSpan.FromMilliseconds(5000),
          QueuedDebuggerTaskType.OnCancel))
        {
          Logger.Error("canTerminateCorDebug event was not fired within 5000ms. ICorDebug won't be explicitly terminated");
        }
        else
        {
          Logger.Verbose("CorDebug.Terminate. STARTED");
          HResultsEx.AssertSucceeded(CorDebug.Terminate(), "CorDebug.Terminate() failed");
          Logger.Verbose("CorDebug.Terminate. ENDED");
          CorDebug = null;
          CorProcess = null;
        }
      }
      // The collection and finalizer wait run whether or not Terminate was reached.
      Logger.Verbose("GC.Collect after CorDebug.Terminate. STARTED");
      GC.Collect();
      GC.WaitForPendingFinalizers();
      Logger.Verbose("GC.Collect after CorDebug.Terminate. ENDED");
    }

    public void SetCanTerminateCorDebug()
    {
      canTerminateCorDebug = true;
    }
    
    /// <summary>
    /// Ends the debuggee once, by detach or by terminate, under terminateLock so concurrent
    /// OnDetach and OnExit calls cannot both act. HasExited is set before the CorProcess null
    /// check, so a session with no process still counts as exited and a second call returns at
    /// once.
    /// </summary>
    private void FinishProcess(bool detach)
    {
      Logger.Info("FinishProcess is called");

      lock (terminateLock)
      {
        Logger.Info("Got terminateLock");
        if (HasExited)
        {
          Logger.Warn("HasExited is already set, do nothing");
          return;
        }

        Logger.Info("Setting HasExited to true");
        HasExited = true;

        ICorDebugProcess corProcess = CorProcess;
        if (corProcess == null)
        {
          Logger.Warn("CorProcess is null, return");
          return;
        }
        // With VMLessSymbols no real process calls are made; a synthetic process exit event is
        // pushed through the event processor instead.
        if (Options.DebugKind == DebuggerOptions.DebugKind.VMLessSymbols)
        {
          Logger.Info($"Sending {nameof(ICorDebugManagedCallback.OnProcessExit)} event due to {nameof(Options.DebugKind)} = {DebuggerOptions.DebugKind.VMLessSymbols}");
          EventProcessor.OnProcessExit(new CorProcessEventArgs(CorProcess));
        }
        else
          try
          {
            Logger.Info("Calling ThreadsManager.Pause");
            // After a fatal error the native Pause, Detach and Terminate calls are skipped, but
            // the flags below are still set, so the session still looks finished.
            if (!IsFatalErrorEncountered)
              ThreadsManager.Pause();
            if (detach)
            {
              Logger.Info("Calling Detach on process");
              IsDetachCalled = true;
              if (!IsFatalErrorEncountered)
                HResultsEx.AssertSucceeded(corProcess.Detach(), "_process.Detach ()");
              // Detach is the other path, besides SetCanTerminateCorDebug, that lets Dispose
              // terminate ICorDebug.
              canTerminateCorDebug = true;
            }
            else
            {
              Logger.Info("Calling Terminate on process");
              if (!IsFatalErrorEncountered)
                HResultsEx.AssertSucceeded(corProcess.Terminate(1U), "_process.Terminate (1)");
              HasExitedSuccessfully = true;
            }
          }
          catch (COMException ex)
          {
            // Only the terminate path resets success; a COMException with this one HRESULT is
            // swallowed, and the same code is treated as handled in HandleException, while any
            // other is rethrown.
            if (!detach)
              this.HasExitedSuccessfully = false;
            Logger.Warn("Exception on process finish: " + ex.Message);
            if (ex.ErrorCode != -2146233599)
              throw;
          }
      }
      Logger.Info("FinishProcess ended");
    }

    protected bool IsDetachCalled { get; private set; }

    /// <summary>
    /// Adds the debugger switches to the start info's environment dictionary and returns that same
    /// dictionary. TryAdd leaves existing keys alone, so a value the user set wins: with
    /// COMPLUS_FORCEENC=0 already present, Edit and Continue still leaves it at 0.
    /// </summary>
    protected Dictionary<string, string> GetEnvVariables([NotNull] DebuggerStartInfo startInfo)
    {
      Dictionary<string, string> environmentVariables = startInfo.EnvironmentVariables;
      if (Options.DisableDebugHeap)
        environmentVariables.TryAdd(NoDebugHeapEnv, "1");
      if (Options.EditAndContinueEnabled)
        environmentVariables.TryAdd(COMPLUS_FORCEENC, "1");
      if (Options.EditAndContinueEnabled)
        environmentVariables.TryAdd(DOTNET_MODIFIABLE_ASSEMBLIES, "debug");
      if (Options.IgnorePrecompiledAssemblies)
      {
        environmentVariables.TryAdd(COMPLUS_ZapDisable, "1");
        environmentVariables.TryAdd(COMPLUS_ReadyToRun, "0");
      }
      return environmentVariables;
    }

    /// <summary>
    /// Must be called once, before the process is created or attached. CorDebug is stored before
    /// Initialize, so if a later assertion throws the field is still set and Dispose will try to
    /// terminate it.
    /// </summary>
    protected void SetICorDebug([NotNull] ICorDebug cordbg)
    {
      if (cordbg == null)
        throw new ArgumentNullException(nameof (cordbg));
      if (CorDebug != null)
        throw new InvalidOperationException("The ICorDebug has already been set.");
      Logger.Trace("Initializing ICorDebug");
      CorDebug = cordbg;
      HResultsEx.AssertSucceeded(cordbg.Initialize(), "Could not initialize the newly-created ICorDebug.");
      // Managed callbacks are wired to EventsReceiver, which must therefore be injected before
      // this call.
      HResultsEx.AssertSucceeded(cordbg.SetManagedHandler(new ManagedCallbackEventSink(EventsReceiver)), "Could not advise sinking of the managed ICorDebug events.");
      // An unmanaged callback is installed only when a mixed-mode host exists and returns a
      // handler from SetUpMixedMode.
      UnManagedCallbackHandler callbackHandler = MixedModeHost?.AsCor()?.SetUpMixedMode();
      if (callbackHandler != null)
      {
        HResultsEx.AssertSucceeded(cordbg.SetUnmanagedHandler(callbackHandler), "Couldn't set ICorDebugUnmanagedCallback");
        Logger.Info("Unmanaged ICorDebugUnmanagedCallback was successfully set.");
      }
      Logger.Trace("ICorDebug initialized");
    }

    protected internal ICorDebugProcess CorProcess { get; private set; }

    [InjectedAttribute]
    public SosHost SosHost { get; protected internal set; }

    /// <summary>
    /// Returns a snapshot taken under the lock, so callers can invoke the handlers without holding
    /// it while other threads add or remove sinks.
    /// </summary>
    public EvalEventsUnadvise.Sinks[] GetSinks()
    {
      lock (_onEvalSinks)
        return _onEvalSinks.ToArray();
    }

    /// <summary>
    /// Registration token returned by AdviseEvalEvents: the constructor subscribes, and Dispose
    /// undoes both the signal subscription and the sink entry. Copies of the struct share the same
    /// sink and lifetime definition.
    /// </summary>
    public struct EvalEventsUnadvise : IDisposable
    {
      private readonly CorDebuggerSession myOwner;
      private readonly EvalEventsUnadvise.Sinks mySinks;
      private readonly LifetimeDefinition myDefinition;

      public EvalEventsUnadvise(
        CorDebuggerSession owner,
        EventHandler<CorEvalEventArgs> onComplete,
        EventHandler<CorEvalEventArgs> onException, [CanBeNull] Action<ICorThread> onCrossThreadNotified)
      {
        // The nested lifetime belongs to the token, not the session, so the cross-thread handler
        // stays subscribed until this token is disposed.
        myDefinition = Lifetime.Eternal.CreateNested();
        myOwner = owner;
        if (onCrossThreadNotified != null)
          myOwner.CrossThreadDependencyNotified.Advise(myDefinition.Lifetime, onCrossThreadNotified);
        mySinks = new Sinks(onComplete, onException);
        lock (myOwner._onEvalSinks)
          myOwner._onEvalSinks.Add(mySinks);
      }

      public void Dispose()
      {
        CorDebuggerSession corDebuggerSession = myOwner;
        Sinks sinks = mySinks;
        // A default-constructed struct has null fields: nothing to terminate or remove.
        if (corDebuggerSession == null || sinks == null)
          return;
        myDefinition.Terminate();
        lock (corDebuggerSession._onEvalSinks)
          corDebuggerSession._onEvalSinks.Remove(sinks);
      }
      

      public class Sinks
      {
        [NotNull]
        internal readonly EventHandler<CorEvalEventArgs> OnComplete;
        [NotNull]
        internal readonly EventHandler<CorEvalEventArgs> OnException;
      
        public Sinks([NotNull] EventHandler<CorEvalEventArgs> onComplete, [NotNull] EventHandler<CorEvalEventArgs> onException)
        {
          if (onComplete == null)
            throw new ArgumentNullException(nameof(onComplete));
          if (onException == null)
            throw new ArgumentNullException(nameof(onException));
          OnComplete = onComplete;
          OnException = onException;
        }
      }
    }

    /// <summary>
    /// Attaches ICorDebug to a running process by id; the second argument asks for a native attach
    /// too when the session is mixed mode. A failed HRESULT becomes a DebuggerStartupException
    /// carrying the process id, and on success the returned process becomes CorProcess.
    /// </summary>
    protected void CorDebugAttachPid(uint pid)
    {
      _ = Logger.WhenTrace()?.Log("Starting CorDebugAttachPid");
      var ret = CorDebug.DebugActiveProcess((int) pid, IsMixedMode.ToInt(), out var icp);
      
      _ = Logger.WhenTrace()?.Log($"{nameof(CorDebug.DebugActiveProcess)} finished, exit code: {ret}");
      
      if (ret.FAILED())
        throw new DebuggerStartupException(ret.GetExceptionIfFailed($"Could not attach to the process {pid}."), false);
      SetICorDebugProcess(icp);
      _ = Logger.WhenTrace()?.Log("Finished CorDebugAttachPid");
    }

    /// <summary>
    /// Write-once: a second call throws even if given the same process, and null is rejected only
    /// after the duplicate check.
    /// </summary>
    protected void SetICorDebugProcess([NotNull] ICorDebugProcess process)
    {
      if (CorProcess != null)
        throw new InvalidOperationException("The ICorDebugProcess has already been set.");
      CorProcess = process ?? throw new ArgumentNullException(nameof(process));
    }

    /// <summary>
    /// Incrementing the debuggee timestamp makes values cached for the previous stop stale; the
    /// object-id handles are refreshed along with it, and the threads (whose frames may be dead,
    /// e.g. after SetIP) are read anew.
    /// </summary>
    public void ResetTimeStampHandlesAndThreads()
    {
      ThreadsManager.ForgetThreads();
      ObjectIdManager.RefreshHandles();
    }

    /// <summary>
    /// Acts only when the crash helper reports that the process died during an evaluation. When
    /// method info is available the method is added to the disabled list and the longer message is
    /// used; a missing name is shown as "[unknown]" in the {0} slot.
    /// </summary>
    public void NotifyExitDuringEvalIfNeeded()
    {
      if (!TryGetInfoAboutProcessCrash(out var methodInfo, out var methodName))
        return;
      string name = methodName ?? "[unknown]";
      Logger.Trace("Process exited due to evaluation: {0}", name);
      string message;
      if (methodInfo.HasValue)
      {
        Logger.Trace("Could get info that is needed to disable");
        DisabledMethodsManager.AddMethodDueToCrash(methodInfo.Value);
        message = ProcessExitWhileEvalAddToDisabledMethodsList;
      }
      else
      {
        Logger.Trace("No info for disabling");
        message = ProcessExitWhileEval;
      }
      RaiseTargetNotificationSent(new NotificationEventArgs(message.FormatEx(name), NotificationType.Warning, NotificationSubject.Default, false));
    }

    public override bool HandleException(Exception ex)
    {
      // Exceptions carrying this HRESULT count as handled, in line with FinishProcess swallowing
      // the same code.
      if (ex is COMException comException && comException.HResult == -2146233599)
        return true;
      return base.HandleException(ex);
    }

    internal bool IsFatalErrorEncountered { get; set; }

    public CorHeapView HeapView => (CorHeapView) base.HeapView;

    [InjectedAttribute]
    public ReturnValueManager ReturnValueManager { get; protected internal set; }

    [InjectedAttribute]
    public CorRuntimeEventProcessor EventProcessor { get; protected internal set; }

    [InjectedAttribute]
    public CorRuntimeEventsReceiver EventsReceiver { get; protected internal set; }

    public CorThreadsManager ThreadsManager => (CorThreadsManager) base.ThreadsManager;

    public CorAppDomainsManager AppDomainsManager => (CorAppDomainsManager) base.AppDomainsManager;

    public CorDebuggingHelper DebuggingHelper => (CorDebuggingHelper) base.DebuggingHelper;

    public CorTypeUniverse TypeUniverse => (CorTypeUniverse) base.TypeUniverse;

    /// <summary>
    /// Counters for the interpretation ratio; RuntimeInvoke&lt;T&gt; increments them, and they are
    /// read only for logging.
    /// </summary>
    private int myInterpretedInvokes = 0;
    private int myAllInvokes = 0;

    [InjectedAttribute]
    protected internal CorStepper Stepper { get; protected set; }

    [InjectedAttribute]
    public ModuleMetadataStorage MetadataStorage { get; protected internal set; }

    [InjectedAttribute]
    public EncDeltaApplier EncDeltaApplier { get; protected internal set; }

    [InjectedAttribute]
    public CorExceptionEventsProcessor CorExceptionEventsProcessor { get; protected internal set; }

    public IRazorFilePathResolverManager RazorPathResolverManager { get; }

    public IStackWalkerFactory StackWalkerFactory { get; }

    [NotNull]
    public ActiveStatementsRemappingManager ActiveStatementsRemappingManager { get; }

    private bool canTerminateCorDebug;
    /// <summary>
    /// Format strings whose {0} receives the method name in NotifyExitDuringEvalIfNeeded; the
    /// second extends the first.
    /// </summary>
    private const string ProcessExitWhileEval = "Target process has exited during evaluation of {0}. This may possibly happen due to StackOverflowException";
    private const string ProcessExitWhileEvalAddToDisabledMethodsList = ProcessExitWhileEval + ". This method has been disabled to evaluate";

    /// <summary>
    /// The flag is set before the exit event so that the finishing code skips native process calls
    /// that could fail on a broken runtime.
    /// </summary>
    public void TerminateOnUnrecoverableError([NotNull] TargetExitedErrorReport report)
    {
      IsFatalErrorEncountered = true;
      EventProcessor.OnProcessExit(1, report, true);
    }

    /// <summary>
    /// Pumps queued SendEvent tasks in 1 ms slices until the task completes. Progress is logged
    /// every tenth iteration.
    /// </summary>
    protected void WaitAndPumpEvents(Task task)
    {
      const int period = 1;
      const int log_period = 10;
      {
        var iter = 0;
        // Each pass waits at most 1 ms while pumping SendEvent tasks; the loop ends when WaitFor
        // sees completion or Wait(0) returns true, and Wait(0) surfaces a faulted task as an
        // AggregateException.
        while (!QueuedTasks.WaitFor(() => task.IsCompleted, TimeSpan.FromMilliseconds(period), QueuedDebuggerTaskType.SendEvent))
        {
          // Since iter starts at 0, the first failed wait is already logged.
          if (iter % log_period == 0)
            Logger.Trace($"Waiting for task completion : {iter}");
        
          if (task.Wait(0))
            return;
          iter++;
        }
      }
    }

    /// <summary>
    /// The subscription lives only while Continue runs; disposing the nested lifetime afterwards
    /// means a continue notification raised after Continue returns does not reach the mixed-mode
    /// host.
    /// </summary>
    public void ContinueFromLLDB()
    {
      using (var definition = Lifetime.CreateNested())
      {
        AfterContinueCalled.Advise(definition.Lifetime, () => { MixedModeHost.AsCor().SaveSessionContinued(); });
        Continue();
      }
    }
    
    /// <summary>
    /// Called only on interpreted outcomes, so a line is written only when such a call lands on a
    /// multiple of 100; for example 37 interpreted out of 100 logs 0.37.
    /// </summary>
    private void LogInterpretationStatistics<T>()
      where T : CorCall, IInterpretableCall
    {
      if (myAllInvokes % 100 == 0)
        Logger.Trace($"Interpreted/all invokes: {myInterpretedInvokes} / {myAllInvokes} = {(double) myInterpretedInvokes / myAllInvokes}");
    }

    /// <summary>
    /// Counts every call, then tries the interpreter without state changes only when target invokes
    /// are forbidden. Success returns the interpreted value; an ExpectedInterpreterException is
    /// counted as interpreted and rethrown. Any other outcome falls through to the runtime call,
    /// whose first step asserts that target invokes are allowed.
    /// </summary>
    public ICorDebugValue RuntimeInvoke<T>(IStackFrame stackFrame, T callArg, IValueFetchOptions options)
      where T : CorCall, IInterpretableCall
    {
      myAllInvokes++;
      try
      {
        if (options.AllowTargetInvoke)
        {
          Logger.Trace("Ignore interpreting as we are permitted to make runtime call");
        }
        else
        {
          if (callArg is IInterpretableCall interpretable
              && InterpretUtils.TryInterpreterNoChangeState(stackFrame, stackFrame.ToInternal().PhysicalAdapter.AsCor().AppDomain,
                interpretable, options, Logger, out ICorDebugValue value))
          {
            myInterpretedInvokes++;
            LogInterpretationStatistics<T>();
            return value;
          }
        }
      }
      catch (ExpectedInterpreterException)
      {
        myInterpretedInvokes++;
        LogInterpretationStatistics<T>();
        throw;
      }
      
      return RuntimeInvoke(stackFrame, (CorCall) callArg, options);
    }

    /// <summary>
    /// Runs the call on the target through AsyncOperationManager with the options' timeout and
    /// returns the value. On failure it may retry by interpretation, then converts a nested
    /// COMException into an evaluation exception when possible, and otherwise rethrows the
    /// original.
    /// </summary>
    public ICorDebugValue RuntimeInvoke(IStackFrame stackFrame, CorCall callArg, IValueFetchOptions options)
    {
      options.AssertTargetInvokeAllowed();
      string failedExceptionType = null;
      try
      {
        var asyncResult = AsyncOperationManager.Invoke(callArg, options.EvaluationTimeout);
        var corOperationResult = asyncResult.ThrowIfException(this);
        return corOperationResult.Result.Value;
      }
      catch (Exception ex)
      {
        Logger.Trace("Evaluation failed, message " + ex.Message);
        var hresult = ex.HResult;
        // For these evaluation-refusal HRESULTs, and only when TryInterpret is set, the call is
        // retried by interpreting it without any runtime invokes; if that fails, handling
        // continues below.
        if ((hresult == -2146233581 ||
             hresult == -2146231262 ||
             hresult == -2146231261 ||
             hresult == -2146231259 ||
             hresult == -2146231258)
            && options.TryInterpret)
        {
          if (callArg is IInterpretableCall interpretable)
          {
            Logger.Trace("Evaluation is not allowed, trying to interpret");
            var appDomain = stackFrame.ToInternal().PhysicalAdapter.AsCor().AppDomain;
            if (InterpretUtils.TryInterpretNoRuntimeInvokes(stackFrame, appDomain, interpretable, options, Logger,
                    out var value))
            {
              Logger.Trace("Interpretation succeed");
              return value;
            }

            Logger.Trace("Interpretation failed");
          }
        }

        var comException = ExceptionRenderer.GetAllNestedExceptions(ex)
          .OfType<COMException>().FirstOrDefault();
        if (comException != null)
        {
          // The recorded name is the outer exception's type; a failure with no nested COMException
          // leaves it null, so the finally line then reads Completed.
          failedExceptionType = ex.GetType().Name;
          var evalEx = CorDebugUtil.TryConvertToEvalException(comException);
          if (evalEx != null)
            throw evalEx;
        }

        throw;
      }
      finally
      {
        Logger.Trace("RuntimeInvoke" + (StringUtil.IsNullOrEmpty(failedExceptionType) ? "Completed" : string.Format("FAILED[{0}]", failedExceptionType)) + ".");
      }
    }

    /// <summary>
    /// Used for allocations; it applies the session-wide evaluation timeout and returns the result
    /// directly, without RuntimeInvoke's exception conversion or interpreter fallback.
    /// </summary>
    private ICorDebugValue NewSpecialObject(CorCall call)
    {
      return AsyncOperationManager.Invoke(call, Options.EvaluationOptions.EvaluationTimeout).Result.Value;
    }

    /// <summary>
    /// The returned token must be disposed to unregister the handlers; otherwise they stay in the
    /// sink set for the session's life.
    /// </summary>
    [MustUseReturnValue]
    public EvalEventsUnadvise AdviseEvalEvents(
      EventHandler<CorEvalEventArgs> onComplete,
      EventHandler<CorEvalEventArgs> onException, Action<ICorThread> onCrossThreadNotified = null)
    {
      return new EvalEventsUnadvise(this, onComplete, onException, onCrossThreadNotified);
    }

    public ICorDebugValue NewString(IStackFrame frame, IValueFetchOptions options, ICorDebugEval corEval, string value)
    {
      return NewSpecialObject(
        new CorNewStringCall(this, value, frame.CallStack.Thread, options, corEval));
    }

    public ICorDebugValue NewArray(CorDebuggerSession session, CorElementType elemType, [CanBeNull] ICorDebugClass corElemClass, int size, IThread thread, ICorDebugEval eval, IValueFetchOptions options)
    {
      return NewSpecialObject(new CorNewArrayCall(session, elemType, corElemClass, size, thread, options, eval));
    }

    public ICorDebugValue NewParametrizedArray(CorDebuggerSession session, ICorDebugType elemType, int size, IThread thread, ICorDebugEval eval, IValueFetchOptions options)
    {
      return NewSpecialObject(new CorNewParametrizedArrayCall(session, elemType, size, thread, options, eval));
    }

    public ICorDebugValue NewObjectNoCtor(ICorDebugClass corDebugClass, ICorThread corThread, ICorDebugType[] typeArgs = null)
    {
      var thread = ThreadsManager.GetThread(corThread);
      // Target invokes are forced on in a clone, so allocation works even when the session options
      // forbid invokes; a fresh eval is created on the thread and null type arguments become an
      // empty array.
      var options = Options.EvaluationOptions.MutableCloneWith(x => x.AllowTargetInvoke = true);
      return NewSpecialObject(new CorNewObjectNoConstructorCall(
            this,
            corDebugClass,
            typeArgs ?? Array.Empty<ICorDebugType>(),
            thread,
            options,
            thread.Thread.CorDebugThread.CreateEval()));
    }

    public override bool CanSetNextStatement
    {
      get
      {
        return Options.DebugKind == DebuggerOptions.DebugKind.Native;
      }
    }

    /// <summary>
    /// Maps a source position to an IL offset: it takes the thread's active IL frame and symbol
    /// method, finds the file document for the frame's module, and asks for the sequence point at
    /// the line and column. If no document or point is found it throws ArgumentException; on
    /// success the stepper is also deactivated.
    /// </summary>
    protected override void OnSetNextStatement(long threadId, IVirtualPathSymbolManager pathSymbolManager, int line, int column, ref bool raiseNotification)
    {
      CorDebugUtil.AssertMTA();
      IThread<ICorThread> iCorThread = ThreadsManager.GetThreadById(threadId) ?? throw new InvalidOperationException(string.Format("No thread with id {0}", threadId));
      var (icorDebugILFrame, symbolMethod) = iCorThread.Thread.CorDebugThread.GetActiveFrameInformation(this);
      ICorDebugModule module = icorDebugILFrame.GetFunction().GetModule();
      CorModuleInfo moduleInfo = AppDomainsManager.GetOrCreateModuleInfo(module);
      
      var document = pathSymbolManager.TryGetDocument(moduleInfo, SymbolsSourceType.File);
      var seqPoint = document != null ? symbolMethod.GetSequencePoint(document.Url, line, column, true) : null;
      if (seqPoint == null)
        throw new ArgumentException("Could not find position for next command.");
      SetIp(seqPoint.Offset, icorDebugILFrame, iCorThread.Thread, true, ref raiseNotification);
    }

    /// <summary>
    /// Sets the IP to a raw IL offset without deactivating the stepper and returns that offset
    /// unchanged.
    /// </summary>
    protected override int OnSetNextStatement(long threadId, int ilOffset, ref bool raiseNotification)
    {
      CorDebugUtil.AssertMTA();
      IThread<ICorThread> iCorThread = ThreadsManager.GetThreadById(threadId) ?? throw new InvalidOperationException(string.Format("No thread with id {0}", threadId));
      var (icorDebugILFrame, _) = iCorThread.Thread.CorDebugThread.GetActiveFrameInformation(this);
      SetIp(ilOffset, icorDebugILFrame, iCorThread.Thread, false, ref raiseNotification);
      return ilOffset;
    }

    /// <summary>
    /// Moves the IP of the active frame and brings session state up to date. If SetIP fails with
    /// this HRESULT, the thread's pending exception is unwound and SetIP is retried on a freshly
    /// fetched active frame, because the frame passed in may no longer be the active one;
    /// raiseNotification is then set for the caller.
    /// </summary>
    private void SetIp(
      int ilOffset,
      ICorDebugILFrame activeIlFrame,
      ICorThread ourThread,
      bool deactivateStepper,
      ref bool raiseNotification)
    {
      ICorDebugThread thread = ourThread.CorDebugThread;
      Func<ICorDebugILFrame> getActiveIlFrame = () => thread.GetActiveFrame().QI<ICorDebugILFrame>().NotNull("Active frame must not be null");

      var (previousIL, _) = activeIlFrame.GetIPAndMappingResult();
      int result = activeIlFrame.SetIP((uint) ilOffset);
      if (result == -2146233549)
      {
        CorExceptionEventsProcessor.UnwindThreadException(thread);
        result = getActiveIlFrame().SetIP((uint) ilOffset);
        raiseNotification = true;
      }
      if (result.FAILED())
        throw new NotSupportedException(CorDebugUtil.GetSetIPErrorMessage(result));
      // The change event reports the IL offset from before the move and the requested one; the
      // active frame is fetched again after the move.
      EventProcessor.FrameIPChanged(new FrameIPChangeArg(thread, getActiveIlFrame(), (int) previousIL, ilOffset));
      ResetTimeStampHandlesAndThreads();
      // Forgetting the threads dropped the active one too, so it is set again.
      ThreadsManager.SetActiveThread(ourThread);
      
      if (!deactivateStepper)
        return;
      Stepper.Deactivate(ourThread);
    }

    /// <summary>
    /// Valid only with Edit and Continue enabled, the session stopped or in EnC pause mode, and
    /// Native debug kind, checked in that order. Because the method is async, these throws reach
    /// the caller as a faulted task. Any failure after the process has exited yields an empty
    /// collection instead.
    /// </summary>
    public async override Task<IReadOnlyCollection<ActiveStatement>> GetActiveStatements(CancellationToken token)
    {
      if (!Options.EditAndContinueEnabled)
      {
        Logger.Error("Edit and Continue disabled, but GetActiveStatements was called");
        throw new InvalidOperationException("Edit and continue disabled");
      }
      if (IsRunning && !EncDeltaApplier.EncModeEnabled)
        throw new OperationCanceledException("Debug session is running");
      if (Options.DebugKind != DebuggerOptions.DebugKind.Native)
        throw new InvalidOperationException(string.Format("Invalid debug kind: {0}", Options.DebugKind));
      
      try
      {
        return CorActiveStatementsUtil.GetActiveStatements(this);
      }
      catch when(HasExited)
      {
        return EmptyArray<ActiveStatement>.Instance;
      }
    }

    /// <summary>
    /// Returns null on non-Windows and when an external console is used; otherwise output chunks
    /// are forwarded with their stderr flag, and the logger argument is ignored.
    /// </summary>
    protected PumpStreamHighLevelDelegate OnRun_SelectOutputRedirection([NotNull] DebuggerStartInfo startInfo)
    {
      if (!PlatformUtil.IsRunningUnderWindows)
        return null;
      return startInfo.UseExternalConsole ? null : (PumpStreamHighLevelDelegate) ((chunk, isStderrNotStdout, logger) => OnTargetOutput(isStderrNotStdout, chunk));
    }

    protected override void OnContinue()
    {
      CorDebugUtil.AssertMTA();
      // Return value info from the last stop is cleared before the threads resume.
      ReturnValueManager.ClearReturnValueInfo();
      ThreadsManager.ContinueAllThreadsWithTimeStamp();
    }

    protected override void OnDetach()
    {
      CorDebugUtil.AssertMTA();
      FinishProcess(true);
    }

    protected override void OnExit()
    {
      CorDebugUtil.AssertMTA();
      FinishProcess(false);
    }

    protected override void OnStepOut()
    {
      CorDebugUtil.AssertMTA();
      Stepper.StepOutActiveThread();
    }

    public override void SetStepLoggingEnabled(bool value)
    {
      Stepper.SetStepLoggingEnabled(value);
    }

    protected override ProcessInfo OnGetProcessInfo()
    {
      CorDebugUtil.AssertMTA();
      if (CorProcess == null)
        throw new InvalidOperationException("Session was not started yet or has been already terminated");
      
      // The process name is not filled in; only the id is reported.
      uint? pid = CorProcess.GetPid();
      
      return new ProcessInfo(pid, "");
    }

    /// <summary>
    /// Visits the core library module of each app domain and toggles custom notifications for the
    /// nested CrossThreadDependencyNotification class. Modules with no metadata, or whose metadata
    /// lacks that class, are skipped.
    /// </summary>
    public override void SetEnableCustomNotification(bool enabled)
    {
      foreach (var coreModuleInfo in AppDomainsInfoUtil.GetAllCorLibModules(AppDomainsManager))
      {
        var iCorDebugModule = coreModuleInfo.Module;
        var iMetadataAssembly = coreModuleInfo.Metadata?.MetadataAssembly;
        if (iMetadataAssembly == null)
          continue;
        var iCorDebugClass =
          iCorDebugModule.TryGetCorDebugClassFromQualifiedName(
            "System.Diagnostics.Debugger+CrossThreadDependencyNotification",
            iMetadataAssembly.Internals);
        if (iCorDebugClass == null)
        {
          continue;
        }

        string state = enabled ? "enabled" : "disabled";
        
        Logger.Trace($"CustomNotification for {coreModuleInfo.Module.GetNameSafe()} {state}");
        CorProcess.SetEnableCustomNotification(iCorDebugClass, enabled);
      }
    }


    [CanBeNull]
    public IModuleSymbols GetModuleSymbols([CanBeNull] ICorDebugModule module)
    {
      return AppDomainsManager.TryGetModuleInfo(module)?.Symbols;
    }

    [CanBeNull]
    internal IMetadataAssemblyInternals GetMetadataForModule([CanBeNull] ICorDebugModule module)
    {
      // Unlike GetModuleSymbols, this creates module info when it is missing, and returns null
      // only when there is no metadata.
      return AppDomainsManager.GetOrCreateModuleInfo(module).Metadata?.MetadataAssembly.Internals;
    }

    [NotNull]
    internal CorModuleInfo GetCoreLibModule([NotNull] ICorDebugAppDomain appDomain)
    {
      // Throwing counterpart of GetCoreLibModuleSafe, which returns null for an unknown app domain
      // or one without a core library module.
      CorModuleInfo coreLibModuleSafe = GetCoreLibModuleSafe(appDomain);
      if (coreLibModuleSafe != null)
        return coreLibModuleSafe;
      string name = appDomain.GetName();
      throw new InvalidOperationException(string.Format("Could not find corelib module for appdomain {0}", name));
    }

    [CanBeNull]
    internal CorModuleInfo GetCoreLibModuleSafe([NotNull] ICorDebugAppDomain appDomain)
    {
      CorAppDomainInfo appDomainInfo = AppDomainsManager.TryGetAppDomainInfo(appDomain);
      if (appDomainInfo == null)
        return null;
      return CorAppDomainsInfoUtil.GetCorLibModule(appDomainInfo);
    }

    [NotNull]
    internal IEnumerable<CorModuleInfo> GetModules([NotNull] ICorDebugAppDomain appDomain)
    {
      return AppDomainsManager.TryGetAppDomainInfo(appDomain)?.GetAllModules() ?? EmptyArray<CorModuleInfo>.Instance;
    }

    protected override void OnNextInstruction()
    {
      CorDebugUtil.AssertMTA();
      // Instruction and line stepping both become a step over here, and the stepping into
      // overloads below likewise share Step(true).
      Step(false);
    }

    protected override void OnNextLine()
    {
      CorDebugUtil.AssertMTA();
      Step(false);
    }
    
    protected override void OnSmartStepLine(SmartStepIntoInfo smartStepIntoInfo)
    {
      Stepper.SmartStepInto(smartStepIntoInfo);
    }

    protected override void RaiseStopEvent()
    {
      // In mixed mode the stop event goes to the host with base.SendTargetEvent as the sender;
      // otherwise the override below passes it straight to the base.
      if (IsMixedMode)
        MixedModeHost.AsCor().HandleTargetEvent(base.SendTargetEvent, new TargetEventArgs(TargetEventType.TargetStopped)
        {
          IsStopEvent = true,
          Thread = ThreadsManager.ActiveThread
        }, false);
      else
        SendTargetEvent(new TargetEventArgs(TargetEventType.TargetStopped) { IsStopEvent = true, Thread = ThreadsManager.ActiveThread });
    }

    protected override void DoCancelStatefulOperations()
    {
      Stepper.OnDebuggerBreak();
    }

    /// <summary>
    /// Step failures are logged and swallowed, so a failed step leaves the session as it was
    /// without raising an error to the caller.
    /// </summary>
    private void Step(bool isInto)
    {
      try
      {
        Stepper.StepActiveThread(isInto);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception on Step()");
      }
    }

    protected override void OnStepInstruction()
    {
      CorDebugUtil.AssertMTA();
      Step(true);
    }

    protected override void OnStepLine()
    {
      CorDebugUtil.AssertMTA();
      Step(true);
    }

    /// <summary>
    /// After the pause, cached threads and handles are reset before the active thread is chosen, so
    /// the choice and the stop event use fresh thread objects.
    /// </summary>
    protected override void OnStop()
    {
      CorDebugUtil.AssertMTA();
      ThreadsManager.Pause();
      ResetTimeStampHandlesAndThreads();

      ICorThread chosenThread = ChooseThreadOnStop();
      ThreadsManager.SetActiveThread(chosenThread);

      TargetEventArgs tea = new TargetEventArgs(TargetEventType.TargetStopped);
      tea.Process = GetProcessInfo();
      tea.Thread = ThreadsManager.ActiveThread;
      OnTargetEvent(tea);
    }

    /// <summary>
    /// Picks the thread to show after a break: the main thread, else the first thread whose active
    /// frame is an IL frame, else the first thread. For example, with a native-only main thread it
    /// still wins, because the main thread is checked first.
    /// </summary>
    private CorThread ChooseThreadOnStop()
    {
      var threads = CorProcess.GetThreads();
      
      var threadsWithIlFrame = threads.Where(thread => thread
        .TryGetActiveFrame()
        .Is<ICorDebugILFrame>()
      ).ToArray();
      
      return CorThread.Create(
        threads.FirstOrDefault(t => t.IsMainThread(this))
        ?? threadsWithIlFrame.FirstOrDefault()
        ?? threads.FirstOrDefault());
    }

    public CorBreakpointsManager BreakpointsManager => (CorBreakpointsManager) base.BreakpointsManager;

    protected override void SendTargetEvent(TargetEventArgs args)
    {
      // In mixed mode the host may consume the event; when HandleTargetEvent returns true the base
      // send is skipped.
      if (IsMixedMode
          && MixedModeHost.AsCor().HandleTargetEvent(base.SendTargetEvent, args, null))
        return;
      base.SendTargetEvent(args);
    }

    public override bool ApplyDelta(EnCDelta delta, out string message)
    {
      return EncDeltaApplier.ApplyDeltaIfNeeded(delta, out message);
    }

    public override bool EnabledEncPauseMode(Lifetime lifetime)
    {
      return EncDeltaApplier.EnabledEncPauseMode(lifetime);
    }

    public override void BeforeContinue()
    {
      // Base work runs first; then return values are cleared and custom notifications are turned
      // off before the target resumes.
      base.BeforeContinue();
      ReturnValueManager.ClearReturnValueInfo();
      DisableCustomNotification();
    }
  }
}
