/*
 * Drives stepping for each thread. StepInto, StepOver and StepOut record the step's kind, tell the
 * listeners, then give the step to the highest-priority additional stepper that accepts it, else
 * to the back end's own step. When the back end reports a completed step, OnStepComplete chooses
 * the next action: first from a pending smart step into, then from step-through handlers, then
 * from the step handlers. It then breaks, resumes, or starts a further step. Each thread's state
 * lives in two dictionaries keyed with the given comparer and is dropped on Deactivate or on a
 * debugger break.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Threads;

namespace Mono.Debugging.Client.Steppers
{
  public enum StepHandleResult
  {
    /// <summary>
    /// As OnStepComplete reads them: NotHandled passes to the next handler, ContinueBreaking stops
    /// here, ContinueExecution resumes without a step, StepAndContinueExecution repeats the user's
    /// step as into or over, and AutoStepInto is handled as StepInto.
    /// </summary>
    NotHandled, ContinueBreaking, ContinueExecution, StepAndContinueExecution, StepInto, AutoStepInto, StepOver, StepOut
  }

  public enum StepKind { None, Into, Over, Out, SmartInto }

  // What the thread was asked to do by the step that is now completing.
  public class ThreadSteppingState
  {
    public StepKind Kind { get; set; }
    /// <summary>
    /// Counts the completions since Begin; a follow-up step keeps the count so MaxAutoSteps can end
    /// a long chain.
    /// </summary>
    public int AutoSteps { get; set; }
  }

  public abstract class StepContext<TThread>
  {
    protected StepContext(TThread thread) => Thread = thread;
    public TThread Thread { get; }
    public abstract long GetThreadId();
  }

  public interface IStepListener<TThread, TStepContext> where TStepContext : StepContext<TThread>
  {
    void BeforeStepInto(TStepContext stepContext);
    void BeforeStepOver(TStepContext stepContext);
    void BeforeStepOut(TStepContext stepContext);
    void BeforeSmartStepInto(SmartStepIntoInfo smartStepIntoInfo);
    void OnDebuggerBreak();
  }

  // Takes a step over before the plain stepper when it returns true; higher Priority asks first.
  public interface IAdditionalStepper<TThread, TStepContext> where TStepContext : StepContext<TThread>
  {
    int Priority { get; }
    bool TryStepInto(TStepContext stepContext);
    bool TryStepOver(TStepContext stepContext);
    bool TryStepOut(TStepContext stepContext);
  }

  // Asked by priority, highest first; the first answer other than NotHandled or ContinueBreaking (no objection to
  // stopping) decides.
  public interface IStepHandler<TThread, TAfterStepState, TStepContext> where TStepContext : StepContext<TThread>
  {
    int Priority { get; }
    StepHandleResult TryStepComplete(TAfterStepState state, ThreadSteppingState steppingState);
  }

  /// <summary>
  /// Any one returning true turns the completion into a step out, ahead of the step handlers but
  /// after a pending smart step.
  /// </summary>
  public interface ICustomShouldStepThroughHandler<TThread, TAfterStepState, TStepContext> where TStepContext : StepContext<TThread>
  {
    bool ShouldStepThrough(TAfterStepState state);
  }

  public abstract class Stepper<TThread, TAfterStepState, TStepContext> where TStepContext : StepContext<TThread>
  {
    private const int MaxAutoSteps = 1000;
    private readonly Dictionary<TThread, ThreadSteppingState> myStates;
    private readonly Dictionary<TThread, (SmartStepIntoInfo Info, bool SteppedOut)> mySmartSteps;
    private bool myLoggingEnabled;

    protected Stepper(ILogger logger, IDebuggerSessionInternal session, IEqualityComparer<TThread> comparer)
    {
      Logger = logger;
      Session = session;
      myStates = new Dictionary<TThread, ThreadSteppingState>(comparer);
      mySmartSteps = new Dictionary<TThread, (SmartStepIntoInfo, bool)>(comparer);
    }

    protected ILogger Logger { get; }
    protected IDebuggerSessionInternal Session { get; }
    /// <summary>
    /// Default when the session's active thread is not one of this stepper's threads.
    /// </summary>
    public TThread ActiveThread => Session.ActiveThread is IThread<TThread> t ? t.Thread : default;

    [Injected] public IEnumerable<IStepListener<TThread, TStepContext>> Listeners { get; set; } = Array.Empty<IStepListener<TThread, TStepContext>>();
    [Injected] public IEnumerable<IAdditionalStepper<TThread, TStepContext>> AdditionalSteppers { get; set; } = Array.Empty<IAdditionalStepper<TThread, TStepContext>>();
    [Injected] public IEnumerable<IStepHandler<TThread, TAfterStepState, TStepContext>> StepHandlers { get; set; } = Array.Empty<IStepHandler<TThread, TAfterStepState, TStepContext>>();
    [Injected] public IEnumerable<IFrameFilter> FrameFilters { get; set; } = Array.Empty<IFrameFilter>();
    [Injected] public IEnumerable<ICustomShouldStepThroughHandler<TThread, TAfterStepState, TStepContext>> StepThroughHandlers { get; set; } = Array.Empty<ICustomShouldStepThroughHandler<TThread, TAfterStepState, TStepContext>>();

    protected IThreadsManager ThreadsManager => Session.ThreadsManager;

    protected abstract void DoStepInto(TStepContext stepContext);
    protected abstract void DoStepOver(TStepContext stepContext);
    protected abstract void DoStepOut(TStepContext stepContext);
    protected abstract void TryLeaveIgnoredFrame(TStepContext stepContext);
    protected virtual void OnDeactivateThread(TThread thread) { }

    public void StepInto(TStepContext stepContext)
    {
      Begin(stepContext, StepKind.Into);
      foreach (var l in Listeners) l.BeforeStepInto(stepContext);
      // Any stops at the first stepper that takes the step, so lower ones are not asked.
      if (!AdditionalSteppers.OrderByDescending(s => s.Priority).Any(s => s.TryStepInto(stepContext)))
        DoStepInto(stepContext);
    }

    public void StepOver(TStepContext stepContext)
    {
      Begin(stepContext, StepKind.Over);
      foreach (var l in Listeners) l.BeforeStepOver(stepContext);
      if (!AdditionalSteppers.OrderByDescending(s => s.Priority).Any(s => s.TryStepOver(stepContext)))
        DoStepOver(stepContext);
    }

    public void StepOut(TStepContext stepContext)
    {
      Begin(stepContext, StepKind.Out);
      foreach (var l in Listeners) l.BeforeStepOut(stepContext);
      if (!AdditionalSteppers.OrderByDescending(s => s.Priority).Any(s => s.TryStepOut(stepContext)))
        DoStepOut(stepContext);
    }

    // Steps into the line's calls in turn, out of each one that is not the chosen one, until that one is entered.
    public void SmartStepInto(SmartStepIntoInfo info)
    {
      foreach (var l in Listeners) l.BeforeSmartStepInto(info);
      mySmartSteps[ActiveThread] = (info, false);
      Session.StepLine();
    }

    // The step a smart step into takes next (null: the handlers decide where it is).
    private StepHandleResult? SmartStepComplete(TThread thread, IStackFrame topFrame)
    {
      // Null when the thread has no smart step, or there is no top frame method to compare.
      if (!mySmartSteps.TryGetValue(thread, out var smart) || topFrame?.GetMetadataMethodLite() is not { } method)
        return null;
      var (info, steppedOut) = smart;
      // no call left on the line (the selected index is past the last): a plain step into
      var target = info.Elements.ElementAtOrDefault(info.TargetIndex >= 0 ? info.TargetIndex : info.SelectedIndex);
      // Example with calls A and B and B selected: stopped in A, neither A nor the line's method
      // matches, so step out and remember it; back in the line's method, step into the next call;
      // stopped in B, the entry is removed and the handlers take over.
      if (target != null && method.MetadataToken != target.MethodToken && method.MetadataToken != info.MethodToken)
      {
        // Marks the step out so that the return to the line's method is known as coming back from
        // a call.
        mySmartSteps[thread] = (info, true);
        return StepHandleResult.StepOut;
      }
      // back from another call: on into the line's next one; else the target is entered, or the line is left
      if (method.MetadataToken == info.MethodToken && steppedOut)
      {
        mySmartSteps[thread] = (info, false);
        return StepHandleResult.StepInto;
      }
      mySmartSteps.Remove(thread);
      return null;
    }

    private void Begin(TStepContext stepContext, StepKind kind)
    {
      // Replaces any earlier state, so AutoSteps starts again at zero.
      myStates[stepContext.Thread] = new ThreadSteppingState { Kind = kind };
      if (myLoggingEnabled)
        Logger.Trace($"Step {kind} on thread {stepContext.GetThreadId()}");
    }

    // Decides what a completed step does next: true means the debugger breaks here, false that the stepper resumed the debuggee.
    public bool OnStepComplete(TThread thread, TAfterStepState state, Func<TThread, TStepContext> createContext, IStackFrame topFrame = null)
    {
      myStates.TryGetValue(thread, out var steppingState);
      // A completion with no recorded step for the thread is treated as a step over.
      steppingState ??= new ThreadSteppingState { Kind = StepKind.Over };
      // With no handlers, or with all of them answering NotHandled or ContinueBreaking, the
      // default ContinueBreaking breaks here.
      var result = SmartStepComplete(thread, topFrame) ?? (StepThroughHandlers.Any(h => h.ShouldStepThrough(state))
        ? StepHandleResult.StepOut
        : StepHandlers.OrderByDescending(h => h.Priority).Select(h => h.TryStepComplete(state, steppingState))
          .FirstOrDefault(r => r is not (StepHandleResult.NotHandled or StepHandleResult.ContinueBreaking), StepHandleResult.ContinueBreaking));
      if (myLoggingEnabled)
        Logger.Trace($"Step complete: {result}");
      // Counts this completion; the 1001st one in a chain is over MaxAutoSteps and breaks whatever
      // the result.
      var exhausted = ++steppingState.AutoSteps > MaxAutoSteps;
      // A break that a frame filter rejects leaves the frame instead; the limit and a null frame
      // skip the filters.
      if (result == StepHandleResult.ContinueBreaking && !exhausted && topFrame != null && FrameFilters.Any(f => f.SkipFrame(topFrame)))
      {
        TryLeaveIgnoredFrame(createContext(thread));
        return false;
      }
      if (result == StepHandleResult.ContinueBreaking || exhausted)
      {
        Deactivate(thread);
        return true;
      }
      if (result == StepHandleResult.ContinueExecution)
      {
        // Resumes without deactivating, so the thread's state stays for its next completion.
        ThreadsManager.ContinueWithTimeStamp();
        return false;
      }
      var context = createContext(thread);
      var kind = steppingState.Kind;
      switch (result)
      {
        case StepHandleResult.StepInto:
        case StepHandleResult.AutoStepInto: StepInto(context); break;
        case StepHandleResult.StepOut: StepOut(context); break;
        case StepHandleResult.StepOver: StepOver(context); break;
        case StepHandleResult.StepAndContinueExecution:
          // Out, SmartInto and None repeat as a step over.
          if (kind == StepKind.Into) StepInto(context); else StepOver(context);
          break;
      }
      // The step just started went through Begin, which reset the state; this puts back the count
      // and the user's original kind so later completions still see them.
      myStates[thread].AutoSteps = steppingState.AutoSteps;
      myStates[thread].Kind = kind;
      return false;
    }

    public void Deactivate(TThread thread)
    {
      myStates.Remove(thread);
      mySmartSteps.Remove(thread);
      // Called even for a thread that had no state.
      OnDeactivateThread(thread);
    }

    public void DeactivateAll()
    {
      // Copied first because Deactivate removes from myStates while it runs.
      foreach (var thread in myStates.Keys.ToList())
        Deactivate(thread);
    }

    public void OnDebuggerBreak()
    {
      // Listeners are told before the states are dropped.
      foreach (var l in Listeners) l.OnDebuggerBreak();
      DeactivateAll();
    }

    public void SetStepLoggingEnabled(bool value) => myLoggingEnabled = value;
  }
}
