/*
 * Defines the session contract used by back-end components and the abstract session that hosts
 * expose. Each public command is queued on QueuedTasks, which sets the running state and then
 * calls the abstract On... hook. OnTargetEvent updates the stop, exception, exit and active-thread
 * state before forwarding each event to subscribers. Evaluations are tracked on a watchable stack
 * that the async operation manager pushes and pops. Live continue-interceptor cookies make
 * Continue do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Debugger.Common;
using Debugger.Common.EnC;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.HeapView;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.Client.ObjectId;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Debugee;
using Mono.Debugging.Threading;
using Mono.Debugging.TypeSystem;

namespace Mono.Debugging.Client
{
  public enum DebugSymbolsKind { ManagedSymbols }

  /// <summary>
  /// The part of a session that components take as a dependency; TaskIdManager and
  /// TaskNodeProcessor receive it, for example.
  /// </summary>
  public interface IDebuggerSessionInternal
  {
    ITypeUniverse TypeUniverse { get; }
    EvaluationOptions EvaluationOptions { get; }
    DebugeeRuntime DebugeeRuntime { get; }
    IThreadsManager ThreadsManager { get; }
    IThread ActiveThread { get; }
    long DebuggeeTimestamp { get; }
    void StepLine();
  }

  public class DebuggerStartupException : Exception
  {
    /// <summary>
    /// A null inner exception passes a null message, so the base Exception supplies its default
    /// message.
    /// </summary>
    public DebuggerStartupException(Exception inner, bool isUserError) : base(inner?.Message, inner) => IsUserError = isUserError;
    public bool IsUserError { get; }
  }

  /// <summary>
  /// Value equality: the same module name and token compare equal, so the HashSet below keeps one
  /// copy.
  /// </summary>
  public readonly record struct DisabledMethod(string ModuleName, uint Token);

  public class DisabledMethodsManager
  {
    /// <summary>
    /// Access is locked because the set may be read and written from different threads; adding a
    /// method twice has no further effect.
    /// </summary>
    private readonly HashSet<DisabledMethod> myMethods = new();
    public void AddMethodDueToCrash(DisabledMethod method) { lock (myMethods) myMethods.Add(method); }
    public bool IsDisabled(DisabledMethod method) { lock (myMethods) return myMethods.Contains(method); }
  }

  public sealed class InterceptContinueCookie : IDisposable
  {
    private readonly Action myDispose;
    /// <summary>
    /// Dispose runs the given action; CreateContinueInterceptorCookie supplies one that undoes its
    /// own increment.
    /// </summary>
    internal InterceptContinueCookie(Action dispose) => myDispose = dispose;
    public void Dispose() => myDispose();
  }

  // The public calls of a session run on its main debugger thread and lead to the protected On... members of the back end.
  public abstract class DebuggerSession<TValue> : IDebuggerSessionInternal
  {
    public class EvaluationInfo
    {
      /// <summary>
      /// Method is null when the evaluation is not tied to a method.
      /// </summary>
      public EvaluationInfo(string evalDescription, DisabledMethod? method) { EvalDescription = evalDescription; Method = method; }
      public string EvalDescription { get; }
      public DisabledMethod? Method { get; }
      public System.Collections.Concurrent.BlockingCollection<ulong> DisabledNativeBreakpoints { get; } = new();
    }

    public class EvaluationInfoEvent
    {
      public AddUpdateRemove Kind { get; init; }
      public EvaluationInfo OldValue { get; init; }
    }

    // A stack of running evaluations whose pushes and pops can be watched.
    public class EvaluationInfoStack : IEnumerable<EvaluationInfo>
    {
      /// <summary>
      /// The top entry is the most recent push.
      /// </summary>
      private readonly Stack<EvaluationInfo> myStack = new();
      private readonly Signal<EvaluationInfoEvent> myChanged = new();
      public int Count => myStack.Count;
      /// <summary>
      /// Returns null on an empty stack instead of throwing.
      /// </summary>
      public EvaluationInfo Peek() => myStack.Count == 0 ? null : myStack.Peek();
      /// <summary>
      /// Add events carry no OldValue; Remove events carry the popped entry.
      /// </summary>
      public void Push(EvaluationInfo info) { myStack.Push(info); myChanged.Fire(new EvaluationInfoEvent { Kind = AddUpdateRemove.Add }); }
      /// <summary>
      /// Stack.Pop throws on an empty stack, before any event fires, so every Pop needs a matching
      /// Push.
      /// </summary>
      public void Pop() { var info = myStack.Pop(); myChanged.Fire(new EvaluationInfoEvent { Kind = AddUpdateRemove.Remove, OldValue = info }); }
      public void Advise(Lifetime lifetime, Action<EvaluationInfoEvent> handler) => myChanged.Advise(lifetime, handler);
      /// <summary>
      /// Enumerates from the top down, in Stack order.
      /// </summary>
      public IEnumerator<EvaluationInfo> GetEnumerator() => myStack.GetEnumerator();
      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Only read and written through Interlocked.
    /// </summary>
    private long myDebuggeeTimestamp;
    /// <summary>
    /// Counts live interceptor cookies; Continue does nothing while the count is above zero.
    /// </summary>
    private int myContinueInterceptors;

    protected DebuggerSession(Lifetime lifetime, ILogger logger, IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider, DebugSymbolsKind symbolsKind)
    {
      Lifetime = lifetime;
      Logger = logger;
      ExpressionRangeProvider = expressionRangeProvider;
      HashCheckerProvider = hashCheckerProvider;
      SymbolsKind = symbolsKind;
      QueuedTasks = new DebuggerQueuedTasks(lifetime);
      // Field initializers have already run, so EvaluationInfos and DisabledMethodsManager exist
      // here. What the manager pushes shows up in IsEvaluating and TryGetInfoAboutProcessCrash.
      AsyncOperationManager = new AsyncOperationManager<TValue>(info => EvaluationInfos.Push(info), () => EvaluationInfos.Pop(), DisabledMethodsManager.IsDisabled);
      // The abstract factory is not called in this constructor; it runs once, on the first read of
      // SymbolReaderFactory.
      mySymbolReaderFactory = new Lazy<IManagedSymbolReaderFactory>(CreateSymbolReaderFactory);
    }

    public Lifetime Lifetime { get; }
    public ILogger Logger { get; }
    public IExpressionRangeProvider ExpressionRangeProvider { get; }
    public ISourceHashCheckerProvider HashCheckerProvider { get; }
    public DebugSymbolsKind SymbolsKind { get; }
    /// <summary>
    /// DebugKind and EvaluationOptions read through this on every access, so replacing Options
    /// takes effect at once.
    /// </summary>
    public DebuggerSessionOptions Options { get; set; } = new DebuggerSessionOptions();
    public DebugKind DebugKind => Options.DebugKind;
    public EvaluationOptions EvaluationOptions => Options.EvaluationOptions;
    public DebuggerQueuedTasks QueuedTasks { get; }
    public AsyncOperationManager<TValue> AsyncOperationManager { get; }
    public DisabledMethodsManager DisabledMethodsManager { get; } = new();
    public EvaluationInfoStack EvaluationInfos { get; } = new();
    public DebugeeRuntime DebugeeRuntime { get; } = new();
    public PdbSearcher PdbSearcher { get; } = new();
    public FileExistenceCache FileExistenceCache { get; } = new();
    private readonly Lazy<IManagedSymbolReaderFactory> mySymbolReaderFactory;
    public IManagedSymbolReaderFactory SymbolReaderFactory => mySymbolReaderFactory.Value;
    protected abstract IManagedSymbolReaderFactory CreateSymbolReaderFactory();

    /// <summary>
    /// These injected members are not set by the constructor. Detach and MixedModeHost allow
    /// BreakpointsManager and MixedModeHostProvider to be null.
    /// </summary>
    [Injected] public PathResolutionManager PathResolutionManager { get; protected internal set; }
    [Injected] public IThreadsManager ThreadsManager { get; protected internal set; }
    [Injected] public IAppDomainsManager AppDomainsManager { get; protected internal set; }
    [Injected] public IBreakpointsManager BreakpointsManager { get; protected internal set; }
    [Injected] public IHeapView HeapView { get; protected internal set; }
    [Injected] public ITypeUniverse TypeUniverse { get; protected internal set; }
    [Injected] public DebuggingHelper<TValue> DebuggingHelper { get; protected internal set; }
    [Injected] public IObjectIdManager<TValue> ObjectIdManager { get; protected internal set; }
    [Injected] public MixedModeHostProvider MixedModeHostProvider { get; protected internal set; }
    // The session's components, for a host that asks for one (e.g. the presenter of values).
    [Injected] public global::Autofac.ILifetimeScope Components { get; protected internal set; }

    /// <summary>
    /// Asked of the provider on every access, so IsMixedMode can change during a session.
    /// </summary>
    public IMixedModeHost MixedModeHost => MixedModeHostProvider?.GetHost();
    public bool IsMixedMode => MixedModeHost != null;

    /// <summary>
    /// Set to true by run, attach, continue and step actions, and to false by stop and exit events.
    /// </summary>
    public bool IsRunning { get; private set; }
    public bool HasExited { get; protected set; }
    public bool HasExitedSuccessfully { get; protected set; }
    public bool IsManagedRuntimeLoaded { get; set; }
    public bool IsStoppedOnException { get; private set; }
    public bool NeedStopOnBreakpoint { get; set; }
    public bool IsEvalOnBreak { get; set; }
    public bool IsEvaluating => EvaluationInfos.Count > 0;
    public string DumpLocation { get; protected set; }
    public bool IsDumpDebug => DumpLocation != null;
    public IThread ActiveThread { get; private set; }

    public ISignal<Unit> OnBreakOnEvaluation { get; } = new Signal<Unit>();
    public ISignal<Unit> AfterContinueCalled { get; } = new Signal<Unit>();
    public event EventHandler<TargetEventArgs> TargetEvent;
    public event Action<bool, string> TargetOutput;
    public event Action<bool, string> DebuggerOutput;
    public event EventHandler<NotificationEventArgs> TargetNotificationSent;

    /// <summary>
    /// DumpLocation is set at once, before the queued action runs, so IsDumpDebug is true as soon
    /// as Run returns.
    /// </summary>
    public void Run(DebuggerStartInfo startInfo)
    {
      DumpLocation = startInfo.DumpLocation;
      QueuedTasks.Invoke(() => { IsRunning = true; OnRun(startInfo); });
    }

    public void AttachToProcess(long processId) => QueuedTasks.Invoke(() => { IsRunning = true; OnAttachToProcess(processId); });
    public void Stop() => QueuedTasks.Invoke(OnStop);

    /// <summary>
    /// With live interceptors, the whole continue is skipped: no BeforeContinue, no state change
    /// and no signal. Otherwise IsStoppedOnException is cleared, IsRunning is set, and
    /// AfterContinueCalled fires only after OnContinue returns.
    /// </summary>
    public void Continue() => QueuedTasks.Invoke(() =>
    {
      if (myContinueInterceptors > 0)
        return;
      BeforeContinue();
      IsRunning = true;
      OnContinue();
      AfterContinueCalled.Fire();
    });

    public void StepLine() => Step(OnStepLine);
    public void NextLine() => Step(OnNextLine);
    public void StepOut() => Step(OnStepOut);
    public void StepInstruction() => Step(OnStepInstruction);
    public void NextInstruction() => Step(OnNextInstruction);
    public void SmartStepLine(SmartStepIntoInfo info) => Step(() => OnSmartStepLine(info));

    /// <summary>
    /// Unlike Continue, steps ignore interceptor cookies and do not fire AfterContinueCalled.
    /// </summary>
    private void Step(Action step) => QueuedTasks.Invoke(() =>
    {
      BeforeContinue();
      IsRunning = true;
      step();
    });

    public void SetNextStatement(long threadId, IVirtualPathSymbolManager pathSymbolManager, int line, int column)
    {
      // The back end sets raise inside the queued action. The flag is read after Invoke returns,
      // and the stop event is raised outside the queue.
      var raise = false;
      QueuedTasks.Invoke(() => OnSetNextStatement(threadId, pathSymbolManager, line, column, ref raise));
      if (raise)
        RaiseStopEvent();
    }

    public int SetNextStatement(long threadId, int ilOffset)
    {
      var raise = false;
      // Returns whatever int the back end's overload gives.
      var result = QueuedTasks.Invoke(() => OnSetNextStatement(threadId, ilOffset, ref raise));
      if (raise)
        RaiseStopEvent();
      return result;
    }

    // The debugger's breakpoints go before it detaches (the runtime refuses to detach with breakpoints in place).
    public void Detach() => QueuedTasks.Invoke(() =>
    {
      BreakpointsManager?.RemoveAll();
      OnDetach();
    });
    public void Exit() => QueuedTasks.Invoke(OnExit);
    public ProcessInfo GetProcessInfo() => QueuedTasks.Invoke(OnGetProcessInfo);

    protected abstract void OnRun(DebuggerStartInfo startInfo);
    /// <summary>
    /// The default throws inside the queued action, after IsRunning has already been set to true.
    /// </summary>
    protected virtual void OnAttachToProcess(long processId) => throw new NotSupportedException();
    protected abstract void OnStop();
    protected abstract void OnContinue();
    protected abstract void OnStepLine();
    protected abstract void OnNextLine();
    protected abstract void OnStepOut();
    protected abstract void OnStepInstruction();
    protected abstract void OnNextInstruction();
    protected abstract void OnSmartStepLine(SmartStepIntoInfo smartStepIntoInfo);
    protected abstract void OnDetach();
    protected abstract void OnExit();
    protected abstract ProcessInfo OnGetProcessInfo();
    protected abstract void OnSetNextStatement(long threadId, IVirtualPathSymbolManager pathSymbolManager, int line, int column, ref bool raiseNotification);
    protected abstract int OnSetNextStatement(long threadId, int ilOffset, ref bool raiseNotification);

    public virtual bool CanSetNextStatement => false;
    public virtual void SetStepLoggingEnabled(bool value) { }
    public virtual void SetEnableCustomNotification(bool enabled) { }
    protected void DisableCustomNotification() => SetEnableCustomNotification(false);
    /// <summary>
    /// By default the delta is refused with a fixed message.
    /// </summary>
    public virtual bool ApplyDelta(EnCDelta delta, out string message) { message = "Edit and continue is not supported"; return false; }
    public virtual bool EnabledEncPauseMode(Lifetime lifetime) => false;
    public virtual Task<IReadOnlyCollection<ActiveStatement>> GetActiveStatements(CancellationToken token) =>
      Task.FromResult<IReadOnlyCollection<ActiveStatement>>(Array.Empty<ActiveStatement>());
    /// <summary>
    /// An override that does not call base leaves IsStoppedOnException unchanged, since only this
    /// class can set it.
    /// </summary>
    public virtual void BeforeContinue() => IsStoppedOnException = false;
    protected virtual void DoCancelStatefulOperations() { }

    /// <summary>
    /// Not queued: it runs directly on the caller's thread.
    /// </summary>
    public void CancelOnGoingOperations() => DoCancelStatefulOperations();

    /// <summary>
    /// Logs the exception and reports it as not handled.
    /// </summary>
    public virtual bool HandleException(Exception ex)
    {
      Logger.Error(ex, "Unhandled debugger exception");
      return false;
    }

    /// <summary>
    /// Interlocked makes both the increment and the 64-bit read atomic on any platform.
    /// </summary>
    public void IncrementDebuggeeTimestamp() => Interlocked.Increment(ref myDebuggeeTimestamp);

    public long DebuggeeTimestamp => Interlocked.Read(ref myDebuggeeTimestamp);

    public InterceptContinueCookie CreateContinueInterceptorCookie()
    {
      // Example: with two cookies alive the count is 2, and Continue is ignored until both are
      // disposed.
      Interlocked.Increment(ref myContinueInterceptors);
      return new InterceptContinueCookie(() => Interlocked.Decrement(ref myContinueInterceptors));
    }

    protected bool TryGetInfoAboutProcessCrash(out DisabledMethod? methodInfo, out string methodName)
    {
      // The top of the stack is the latest evaluation; with no evaluation running this returns
      // false with both outputs null.
      var info = EvaluationInfos.Peek();
      methodInfo = info?.Method;
      methodName = info?.EvalDescription;
      return info != null;
    }

    public void OnTargetEvent(TargetEventArgs args)
    {
      // An event counts as a stop when it is already flagged or is one of five types. For example,
      // TargetInterrupted without the flag changes no state here.
      if (args.IsStopEvent || args.Type is TargetEventType.TargetStopped or TargetEventType.TargetHitBreakpoint
            or TargetEventType.TargetExceptionThrown or TargetEventType.TargetUnhandledExceptionThrown or TargetEventType.TargetSignaled)
      {
        args.IsStopEvent = true;
        IsRunning = false;
        // Only the two exception-thrown types set this; any other stop clears it.
        IsStoppedOnException = args.Type is TargetEventType.TargetExceptionThrown or TargetEventType.TargetUnhandledExceptionThrown;
        // A stop without a thread keeps the previous active thread.
        if (args.Thread != null)
          ActiveThread = args.Thread;
      }
      // Exit clears IsRunning and sets HasExited but leaves HasExitedSuccessfully unchanged.
      if (args.Type == TargetEventType.TargetExited)
      {
        IsRunning = false;
        HasExited = true;
      }
      // Every event is forwarded after the state is updated, so handlers see the new state.
      SendTargetEvent(args);
    }

    protected virtual void SendTargetEvent(TargetEventArgs args) => TargetEvent?.Invoke(this, args);

    /// <summary>
    /// A synthetic stop for the current active thread. It goes straight to SendTargetEvent, so the
    /// state flags that OnTargetEvent maintains are not touched.
    /// </summary>
    protected virtual void RaiseStopEvent() =>
      SendTargetEvent(new TargetEventArgs(TargetEventType.TargetStopped) { IsStopEvent = true, Thread = ActiveThread });

    /// <summary>
    /// With no subscribers these calls do nothing.
    /// </summary>
    public void OnTargetOutput(bool isStderr, string text) => TargetOutput?.Invoke(isStderr, text);
    public void OnDebuggerOutput(bool isError, string text) => DebuggerOutput?.Invoke(isError, text);
    public void RaiseTargetNotificationSent(NotificationEventArgs args) => TargetNotificationSent?.Invoke(this, args);
  }
}
