/*
 * Adds async-aware stepping to the Cor debugger. When the current sequence point holds an await's
 * yield offset, it either shortens the step range to end at the yield, or arms a breakpoint at the
 * matching resume offset and resumes. TryHandleBreakpoint then checks that the hit comes from the
 * same state-machine object, and steps over if it lands on a hidden sequence point. When a step
 * runs off the end of a MoveNext, or steps out of one, it makes the awaited task notify the
 * debugger and breaks in NotifyDebuggerOfWaitCompletion, then steps into. The two breakpoint
 * fields and the saved object id are the state shared between the step calls and the breakpoint
 * handler.
 */
#nullable enable

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Debugger.Common;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.TypeSystem.KnownTypes;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Steppers.Impl;

[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CSharpAsyncStepper : IBreakpointHandler,
  IAdditionalStepper<ICorThread, CorStepContext>,
  IStepHandler<ICorThread, CorAfterStepState, CorStepContext>
{
  private readonly CorDebuggerSession mySession;
  private readonly CorStepper myCorStepper;
  private readonly ILogger myLogger;

  public int Priority => 100;

  /// <summary>
  /// At most one resume breakpoint is armed at a time; it is replaced on each new await step and
  /// cleared once handled.
  /// </summary>
  private ICorDebugFunctionBreakpoint? myAsyncResumeBreakpoint;
  /// <summary>
  /// At most one wait-completion breakpoint is armed at a time; it is cleared as soon as it is hit.
  /// </summary>
  private ICorDebugFunctionBreakpoint? myTaskNotifyWaitBreakpoint;
  /// <summary>
  /// Unique id of the `this` object of the frame that armed the resume breakpoint, or null when
  /// none was recorded.
  /// </summary>
  private long? myStateMachineObjectIdBeforeStep;

  public CSharpAsyncStepper(CorDebuggerSession session, CorStepper corStepper, ILogger logger)
  {
    mySession = session;
    myCorStepper = corStepper;
    myLogger = logger;
  }

  /// <summary>
  /// Returns true only after it has set up its own step or breakpoint and resumed the process;
  /// false means nothing was done here.
  /// </summary>
  private bool TryStep(CorStepContext stepContext, bool isInto)
  {
    var asyncInfo = stepContext.Method?.AsyncMethodSteppingInformation;
    // Without a current sequence point there is no range to match awaits against.
    if (!stepContext.CurrentSequencePoint.HasValue)
      return false;

    var range = stepContext.CurrentSequencePoint.Value;

    if (asyncInfo != null)
    {
      // YieldOffsets, ResumeOffsets and ResumeMethods are read with the same index, so each i
      // describes one await.
      for (var i = 0; i < asyncInfo.YieldOffsets.Length; i++)
      {
        var yieldOffset = asyncInfo.YieldOffsets[i];
        var resumeOffset = asyncInfo.ResumeOffsets[i];
        // Only awaits whose yield offset lies in the half-open range [start, end) apply; with
        // range 10..30, a yield at 20 matches but a yield at 30 does not.
        if (yieldOffset >= range.startOffset && yieldOffset < range.endOffset)
        {
          if (resumeOffset >= stepContext.CurrentIlOffset)
          {
            // Still before the yield, so the range is cut to end there: with range 10..30, yield
            // 20 and current offset 12, the step range becomes 10..20.
            if (yieldOffset > stepContext.CurrentIlOffset)
            {
              range.endOffset = (uint)yieldOffset;
              stepContext.Stepper.StepRange(isInto, new[] { range });
              mySession.ThreadsManager.ContinueWithTimeStamp();
              return true;
            }

            var resumeILMethod = asyncInfo.ResumeMethods[i];
            // At or past the yield, a breakpoint is armed at the resume point unless the thread is
            // already on that exact offset in that exact method.
            if (resumeOffset != stepContext.CurrentIlOffset || resumeILMethod.Value != stepContext.MethodToken)
            {
              var function = stepContext.Module?.GetFunctionFromToken(resumeILMethod.Value);

              var ilCode = function?.GetILCode();
              if (ilCode != null)
              {
                // The previous resume breakpoint is deactivated before CreateBreakpoint overwrites
                // the field with the new one.
                myAsyncResumeBreakpoint?.Activate(false);
                HResultsEx.AssertSucceeded(ilCode.CreateBreakpoint((uint)resumeOffset, out myAsyncResumeBreakpoint), "Can't set resume breakpoint");
                myAsyncResumeBreakpoint!.Activate(true);
                // Taken before resuming, while the top frame is still the stepping one, so later
                // hits can be compared against this instance.
                myStateMachineObjectIdBeforeStep = GetThisObjectUniqueId(stepContext.Thread);
                mySession.ThreadsManager.ContinueWithTimeStamp();
                return true;
              }
            }
          }
        }
      }
    }

    // Reached when no await applied: only a range ending at uint.MaxValue goes on to the
    // wait-completion path.
    if (range.endOffset != uint.MaxValue)
      return false;

    if (!(stepContext.Function?.IsStateMachineMoveNextMethod(mySession) ?? false))
      return false;

    return SetNotifyDebuggerOfWaitCompletionBreakpoint(stepContext.Thread);
  }

  /// <summary>
  /// Resolves `this` of the thread's top frame to an object and returns its unique id; returns null
  /// when there is no top frame, `this` is not a Cor value reference, or no object role is found.
  /// </summary>
  [CanBeNull]
  private long? GetThisObjectUniqueId(ICorThread thread)
  {
    var topFrame = mySession.ThreadsManager.GetThread(thread).CallStack.TopFrame;
    if (topFrame == null)
      return null;

    var physicalAdapter = ((IStackFrameInternal)topFrame).PhysicalAdapter;
    var options = ((IValueFetchOptions)topFrame.DebuggerSession.EvaluationOptions).AllowFullInvokes(true);
    if (physicalAdapter.GetThis() is not IValueReference<ICorValue> thisReference)
      return null;

    var thisObject = thisReference.GetExactPrimaryRoleSafe<ICorValue, IObjectValueRole<ICorValue>>(options);
    return thisObject?.UniqueId;
  }

  /// <summary>
  /// For a state machine MoveNext, a step out is carried out through the wait-completion
  /// breakpoint; for any other function, or none, it returns false.
  /// </summary>
  public bool TryStepOut(CorStepContext stepContext)
  {
    var method = stepContext.Function;
    if (method == null)
      return false;

    if (!method.IsStateMachineMoveNextMethod(mySession))
      return false;

    return SetNotifyDebuggerOfWaitCompletionBreakpoint(stepContext.Thread);
  }

  /// <summary>
  /// Reads the state machine's &lt;&gt;t__builder field and requires it to be a Task or ValueTask
  /// method builder. It uses the builder's ObjectIdForDebugger value as a Task instance and calls
  /// SetNotificationForWaitCompletion(true) on it in the debuggee. It then arms a breakpoint on
  /// Task.NotifyDebuggerOfWaitCompletion and resumes. Evaluation errors and other exceptions are
  /// logged and give false.
  /// </summary>
  private bool SetNotifyDebuggerOfWaitCompletionBreakpoint(ICorThread thread)
  {
    try
    {
      var corFrame = (IStackFrame<ICorFrame>)mySession.ThreadsManager.GetThread(thread).CallStack.TopFrame!;
      // Target invokes must be allowed because SetNotificationForWaitCompletion is executed inside
      // the debuggee.
      var options = mySession.Options.EvaluationOptions.CloneWith(ops => ops.AllowTargetInvoke = true);
      var topFrame = mySession.ThreadsManager.GetThread(thread).CallStack.TopFrame;
      if (topFrame == null)
        return false;

      var physicalAdapter = ((IStackFrameInternal)topFrame).PhysicalAdapter;
      var fetchOptions = ((IValueFetchOptions)topFrame.DebuggerSession.EvaluationOptions).AllowFullInvokes(true);
      var builder =
        (physicalAdapter.GetThis() as IValueReference<ICorValue>)?
        .GetExactPrimaryRoleSafe<ICorValue, IObjectValueRole<ICorValue>>(fetchOptions)?
        .GetInstanceFieldReference<ICorValue>("<>t__builder", true)?
        .AsObjectSafe(fetchOptions);

      var type = builder?.Type;
      myLogger.Trace($"Task builder type = {type?.FullName}");
      // Non-generic builders are matched by full name and generic ones by their definition name; a
      // missing or other builder type stops here.
      if (type == null || (type.FullName != "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" &&
                           type.GetGenericTypeDefinition().FullName != "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" &&
                           type.FullName != "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder" &&
                           type.GetGenericTypeDefinition().FullName != "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1"))
      {
        myLogger.Trace($"T__builder is of type {type?.FullName}");
        return false;
      }

      var objectIdProp = builder!.GetInstancePropertyReference("ObjectIdForDebugger", true);
      if (objectIdProp == null)
      {
        myLogger.Trace($"ObjectIdForDebugger is null in <>t__builder");
        return false;
      }

      var objectId = objectIdProp.GetValue((IValueFetchOptions)topFrame.DebuggerSession.EvaluationOptions);

      var taskType = mySession.TypeUniverse.KnownTypes.ForDomain(corFrame.GetAppDomainId()).GetTaskType(null);
      taskType.Instance(corFrame, options, objectId)
        .SetNotificationForWaitCompletion(true)
        .Call(corFrame, options);

      // The breakpoint location comes from metadata: the Task Cor type gives its module, and the
      // method found by name gives a token that maps to a function in that module.
      var corTaskType = ((CorReifiedType)((KnownTypeBase<ICorValue>)taskType).ReifiedType).CorType;
      var module = CorMetadataUtil.GetCorTypeModule(corTaskType, mySession, corFrame.GetCorAppDomain());
      var taskTypeInfo = MetadataUtil.GetTypeInfoForMetadataType(CorMetadataUtil.GetMetadataType(corTaskType, mySession));
      var notifyWaitCompletion = taskTypeInfo?.GetMethods()
        .FirstOrDefault(method => method.Name == "NotifyDebuggerOfWaitCompletion");
      if (notifyWaitCompletion == null)
      {
        myLogger.Trace("No NotifyDebuggerOfWaitCompletion.");
        return false;
      }

      var function = module.GetFunctionFromToken(notifyWaitCompletion.Token.Value);
      myLogger.Trace($"Set breakpoint {function}");
      // Any earlier wait-completion breakpoint is deactivated before its field is overwritten.
      myTaskNotifyWaitBreakpoint?.Activate(false);
      HResultsEx.AssertSucceeded(function.CreateBreakpoint(out myTaskNotifyWaitBreakpoint), "Can't activate task wait breakpoint");
      myTaskNotifyWaitBreakpoint.Activate(true);

      mySession.ThreadsManager.ContinueWithTimeStamp();
      return true;
    }
    catch (EvaluatorException e)
    {
      myLogger.Trace($"Failed to make invocation in SetNotifyDebuggerOfWaitCompletionBreakpoint: {e.Message}");
    }
    catch (Exception e)
    {
      myLogger.Error(e, "Exception in SetNotifyDebuggerOfWaitCompletionBreakpoint()");
    }

    return false;
  }

  /// <summary>
  /// Recognises only the two breakpoints this class arms; any other breakpoint is reported
  /// NotApplicable.
  /// </summary>
  public HandleBreakpointResult TryHandleBreakpoint(ICorThread thread, ICorDebugBreakpoint breakpoint)
  {
    if (breakpoint == myAsyncResumeBreakpoint!)
    {
      var stateMachineObjectId = GetThisObjectUniqueId(thread);
      // A hit from a different state-machine instance, or one whose id can't be read, is ignored
      // and leaves the breakpoint armed; with no recorded id, any instance is accepted.
      if (myStateMachineObjectIdBeforeStep.HasValue && myStateMachineObjectIdBeforeStep != stateMachineObjectId)
        return HandleBreakpointResult.NotApplicable;

      myStateMachineObjectIdBeforeStep = null;

      // From here on the breakpoint is consumed, even if a later check returns NotApplicable.
      myAsyncResumeBreakpoint!.Activate(false);
      myAsyncResumeBreakpoint = null;

      var corFrame = thread.CorDebugThread.GetActiveFrame().ToCorFrame(mySession.DebugKind);
      if (corFrame == null)
        return HandleBreakpointResult.NotApplicable;

      var function = corFrame.GetFunction();
      var module = function!.GetModule();
      var symbols = mySession.GetModuleSymbols(module!);
      // Decompiled sources are looked up as well as the default ones.
      var sourceType = SymbolsSourceType.DecompiledSource | SymbolsSourceType.Default;
      var symbolMethod = symbols != null ? CorSymbolUtil.GetSymbolMethod(symbols, function, sourceType) : null;
      if (symbolMethod == null)
        return HandleBreakpointResult.NotApplicable;

      var sequencePoint = FrameUtil.GetSequencePoint(corFrame, symbols, sourceType, false);
      // A step over is issued only when the resume offset sits on a hidden sequence point; on a
      // visible one the method returns NotApplicable.
      if (sequencePoint == null || !sequencePoint.IsHidden)
        return HandleBreakpointResult.NotApplicable;

      myCorStepper.StepOver(CorStepContext.CreateStepContext(mySession, thread, myCorStepper.GetTempStepper(thread)));

      return HandleBreakpointResult.Handled;
    }

    if (breakpoint == myTaskNotifyWaitBreakpoint!)
    {
      // The breakpoint is disarmed and forgotten before stepping into from the notification
      // method, so a second hit is not treated as ours.
      myTaskNotifyWaitBreakpoint.Activate(false);
      myTaskNotifyWaitBreakpoint = null;

      myCorStepper.StepInto(CorStepContext.CreateStepContext(mySession, thread, myCorStepper.GetTempStepper(thread)));

      return HandleBreakpointResult.Handled;
    }

    return HandleBreakpointResult.NotApplicable;
  }

  /// <summary>
  /// Applies only when the step landed in a method marked with AsyncStateMachineAttribute: it steps
  /// into when the step arrived by a call, and steps out for any other step reason.
  /// </summary>
  public StepHandleResult TryStepComplete(CorAfterStepState state, ThreadSteppingState steppingState)
  {
    var method = state.MethodInfo;

    if (method == null)
      return StepHandleResult.NotHandled;

    if (method.Method?.HasAttributeOfTypes(new[] { typeof(AsyncStateMachineAttribute) }) != true)
      return StepHandleResult.NotHandled;

    myLogger.Trace($"{method} is async entry point");

    if (state.StepReason != CorDebugStepReason.STEP_CALL)
      return StepHandleResult.StepOut;

    return StepHandleResult.StepInto;
  }

  /// <summary>
  /// Into and over share TryStep; the flag only chooses the kind of step used for a shortened
  /// range.
  /// </summary>
  public bool TryStepInto(CorStepContext stepContext)
  {
    return TryStep(stepContext, true);
  }

  public bool TryStepOver(CorStepContext stepContext)
  {
    return TryStep(stepContext, false);
  }
}
