/*
 * Holds a snapshot of a thread's stepping position for the Cor steppers. It records the session
 * and the stepper to drive, plus the process, frame, function, module, symbol method, method
 * token, IL offset and sequence-point range. CreateStepContext fills these from
 * StepperUtils.GetStepProperties for the given thread and stepper. The members marked CanBeNull
 * may be null, so code that uses them checks first. The thread id is copied in the constructor, so
 * GetThreadId does not go back to the thread.
 */
#nullable enable

using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Steppers.Impl;

public class CorStepContext : StepContext<ICorThread>
{
  [NotNull] public CorDebuggerSession Session { get; }

  [NotNull] public ICorDebugStepper Stepper { get; }

  [CanBeNull] public ICorDebugProcess? Process { get; }

  [CanBeNull] public ICorFrame? Frame { get; }

  [CanBeNull] public ICorDebugFunction? Function { get; }

  [CanBeNull] public ICorDebugModule? Module { get; }

  [CanBeNull] public IManagedSymbolMethod? Method { get; }

  public uint MethodToken { get; }

  public uint CurrentIlOffset { get; }

  /// <summary>
  /// When null, CSharpAsyncStepper.TryStep returns false at once, since there is no range to
  /// compare await offsets with.
  /// </summary>
  public COR_DEBUG_STEP_RANGE? CurrentSequencePoint { get; }

  private readonly uint myThreadId;

  public static CorStepContext CreateStepContext([NotNull] CorDebuggerSession session, [NotNull] ICorThread thread,
    [NotNull] ICorDebugStepper stepper)
  {
    // The sixth value returned by GetStepProperties is discarded.
    var (process, frame, function, module, method, _, token, currentIlOffset, sequencePoint) =
      StepperUtils.GetStepProperties(session, thread);
    return new CorStepContext(session, thread, stepper, process, frame, function, module, method,
      token, currentIlOffset, sequencePoint);
  }

  public CorStepContext([NotNull] CorDebuggerSession session, [NotNull] ICorThread thread,
    [NotNull] ICorDebugStepper stepper,
    [CanBeNull] ICorDebugProcess? process, [CanBeNull] ICorFrame? frame, [CanBeNull] ICorDebugFunction? function,
    [CanBeNull] ICorDebugModule? module, [CanBeNull] IManagedSymbolMethod? method,
    uint methodToken, uint currentIlOffset, COR_DEBUG_STEP_RANGE? currentSequencePoint) :
    base(thread)
  {
    Session = session;
    Stepper = stepper;
    Process = process;
    Frame = frame;
    Function = function;
    Module = module;
    Method = method;
    MethodToken = methodToken;
    CurrentIlOffset = currentIlOffset;
    myThreadId = thread.ThreadId;
    CurrentSequencePoint = currentSequencePoint;
  }

  public override long GetThreadId()
  {
    return myThreadId;
  }
}
