/*
 * Holds what a step-complete callback reports to the stepper: the stopped thread, its active
 * frame, the step reason and the method resolved from that frame. All of it is fixed at
 * construction.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Steppers.Impl
{
  // Where a step stopped: the thread, its active frame (null in native code) and why it stopped.
  public class CorAfterStepState
  {
    public CorAfterStepState(ICorThread thread, [CanBeNull] ICorFrame frame, CorDebugStepReason stepReason,
      [CanBeNull] MethodSpecification methodInfo)
    {
      Thread = thread;
      Frame = frame;
      StepReason = stepReason;
      MethodInfo = methodInfo;
    }

    public ICorThread Thread { get; }
    [CanBeNull] public ICorFrame Frame { get; }
    public CorDebugStepReason StepReason { get; }
    [CanBeNull] public MethodSpecification MethodInfo { get; }
    /// <summary>
    /// Null whenever no method was resolved, which happens when the active frame is not an IL
    /// frame.
    /// </summary>
    [CanBeNull] public IMetadataMethod Method => MethodInfo?.Method;

    public long GetThreadId() => Thread.ThreadId;
  }
}
