/*
 * Recovers the frames an exception was originally thrown from, so they can be shown next to the
 * current stack. AddExceptionTraceInfo pins the exception object with an object id and keeps an
 * ExceptionTraceInfo under that id's label. When the TrackHandledExceptionsInAsyncCode option is
 * on, it also snapshots the throwing thread's top physical frames. Later, while the session is
 * stopped on an exception, GetExceptionFrames reads the runtime's exception call stack and matches
 * it in order against those snapshots and then against the current physical frames. It returns
 * CorExceptionFrame objects only when they add frames beyond the physical stack. Entries are
 * dropped when their object id is removed.
 */
using Mono.Debugging.Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Evaluation;
using Mono.Debugging.Backend.ObjectId;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.ObjectId;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.RuntimeEventProcessing;
using Mono.Debugging.Win32.Snapshot;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using static Mono.Debugging.Win32.Snapshot.CorFrameSnapshotUtils;

namespace Mono.Debugging.Win32.CallStacks.Exceptions;

[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CorExceptionFramesProvider : IObjectIdListener
{
  private readonly IObjectIdManager<ICorValue> myObjectIdManager;
  /// <summary>
  /// Makes each new object id label unique; it is only incremented when a new id is created.
  /// </summary>
  private int mySavedExceptionCounter;

  [Injected]
  public CorDebuggerSession Session { get; protected internal set; }

  /// <summary>
  /// Keyed by object id label, so an entry lives only as long as its label.
  /// </summary>
  private readonly Dictionary<string, ExceptionTraceInfo>
    mySavedExceptionInfos = new();

  public CorExceptionFramesProvider(
    IObjectIdManager<ICorValue> objectIdManager,
    Lifetime lifetime,
    CorRuntimeEventProcessor eventsProcessor)
  {
    myObjectIdManager = objectIdManager;
    objectIdManager.RegisterObjectIdListener(this, lifetime);
    eventsProcessor.OnFrameIPChanged.Advise(lifetime, OnFrameIPChanged);
  }

  /// <summary>
  /// Only clears StoppedOnThread on entries bound to the changed thread; the entries themselves are
  /// kept.
  /// </summary>
  private void OnFrameIPChanged(FrameIPChangeArg args)
  {
    var invalidated = 0;

    foreach (var kv in mySavedExceptionInfos)
    {
      if (kv.Value.StoppedOnThread ==
          args.Thread.GetThreadId())
      {
        kv.Value.StoppedOnThread = null;
        invalidated++;
      }
    }

    ourLogger.Trace(
      $"Invalidating exception stopped flag for thread {args.Thread.GetThreadId()}, because frame ip changed, altered {invalidated} entries");
  }

  public void OnObjectIdRemoved(string label)
  {
    mySavedExceptionInfos.Remove(label);
  }

  public ExceptionTraceInfo AddExceptionTraceInfo(ICorDebugThread exceptionThread,
    [NotNull] ICorDebugValue currentException)
  {
    var simpleCorValue = SimpleCorValue.Create(currentException);
    // Reusing an existing id makes repeated calls for the same exception object share one entry.
    // Otherwise labels run "$saved_exception_0", "$saved_exception_1" and so on.
    var gcHandle = myObjectIdManager.GetObjectId(simpleCorValue) ??
                   myObjectIdManager.MakeObjectId(simpleCorValue,
                     $"$saved_exception_{mySavedExceptionCounter++}", false);

    if (!mySavedExceptionInfos.TryGetValue(gcHandle, out var result))
    {
      result = new ExceptionTraceInfo(
        gcHandle,
        [],
        null);
      mySavedExceptionInfos.Add(gcHandle, result);
    }

    // Reset on every call, so an exception added again shows its frames even if they were hidden
    // before.
    result.DontShowExceptionFrames = false;

    // With the option off, the entry is returned without new snapshots.
    if (!Session.Options.TrackHandledExceptionsInAsyncCode) return result;

    var thread = Session.ThreadsManager.GetThread(CorThread.Create(exceptionThread));
    var exceptionRawFrames = GetRawExceptionFrames(thread.Thread);
    if (exceptionRawFrames == null)
    {
      ourLogger.Warn("Can't get exception frames");
      return result;
    }

    // redundantFrames becomes the number of raw frames up to and including the last one flagged
    // isLastForeignExceptionFrame. For example, with 5 raw frames and the flag at index 1, it is
    // 2, so the loop below snapshots 5 - 2 = 3 physical frames.
    var redundantFrames = 0;
    var i = 0;

    foreach (var d in exceptionRawFrames)
    {
      if (d.isLastForeignExceptionFrame == 1) redundantFrames = i + 1;

      i++;
    }

    if (thread.CallStack is not ICallStack<ICorFrame> corCallStack)
    {
      ourLogger.Warn("Unable to get callstack");
      return result;
    }

    var realFrames = corCallStack.Frames;

    for (var t = 0; t < i - redundantFrames; t++)
    {
      try
      {
        // A failure on one frame, including an index beyond the physical stack, is logged and only
        // that frame is skipped.
        result.Snapshot.Add(CorFrameSnapshotUtils.CreateSnapshotInfo(realFrames[t],
          Session.EvaluationOptions));
      }
      catch (Exception e)
      {
        ourLogger.LogExceptionSilently(e);
      }
    }

    return result;
  }

  /// <summary>
  /// Identifies a frame by module and methodDef token plus its IL offset. NextIP is an alternative
  /// offset accepted when matching. Snapshot stays null until a saved snapshot matches.
  /// </summary>
  private record struct PreparedExceptionFrame(
    ICorDebugModule pModule,
    uint methodDef,
    uint ExactIP,
    uint? NextIP,
    CorIlFrameSnapshotInfo Snapshot);

  private List<PreparedExceptionFrame> PrepareExceptionFrames(
    IList<CorDebugExceptionObjectStackFrame> exceptionRawFrames, int maxCount = int.MaxValue)
  {
    List<PreparedExceptionFrame> result = [];
    var redundantFrames = -1;

    foreach (var e in exceptionRawFrames)
    {
      if (e.isLastForeignExceptionFrame == 1)
      {
        // Records the index the flagged frame would get before it is filtered, so frames skipped
        // earlier do not shift the cut.
        redundantFrames = result.Count;
      }

      var method = CorMetadataUtil.GetMetadataMethod(Session, e.pModule, e.methodDef);

      // Frames with unreadable metadata or marked StackTraceHidden are dropped, as are frames
      // without an IL offset (-1).
      if (method is not { } ||
          method.HasCustomAttribute(
            "System.Diagnostics.StackTraceHiddenAttribute"))
        continue;

      var tuple = ExceptionsEx.GetILOffsetOfExceptionFrame(e);
      if (tuple.offset == -1) continue;

      result.Add(new PreparedExceptionFrame(
        e.pModule,
        e.methodDef,
        (uint)tuple.offset,
        tuple.nextOffset == -1 ? null : (uint)tuple.nextOffset,
        null));

      // maxCount counts kept frames only, not skipped raw frames.
      if (--maxCount == 0)
        break;
    }

    if (redundantFrames == -1)
    {
      // Without a flagged frame, every kept frame survives the Take below.
      redundantFrames = result.Count - 1;
    }

    // Keeps frames up to and including the flagged index. For example, a flag seen when 2 frames
    // were kept gives Take(3).
    return result.Take(redundantFrames + 1).ToList();
  }

  public IEnumerable<ICorFrame> GetExceptionFrames(
    ICorThread thread,
    List<ICorFrame> physicalFrames,
    int maxCount = int.MaxValue)
  {
    try
    {
      if (!Session.IsStoppedOnException)
      {
        ourLogger.Trace("Last Target event is not an exception. Skipping");
        return [];
      }

      var exceptionRawFrames = GetRawExceptionFrames(thread);

      if (exceptionRawFrames == null)
      {
        ourLogger.Trace("Can't get exception frames");
        return [];
      }

      var listFrames = PrepareExceptionFrames(exceptionRawFrames, maxCount);

      var exception = thread.CorDebugThread.GetActiveException(Session);

      myObjectIdManager.RefreshHandles();

      var handle = myObjectIdManager.GetObjectId(exception);

      // No id means AddExceptionTraceInfo was never called for this exception object.
      if (handle == null)
      {
        ourLogger.Trace(
          "Don't have anything saved for the exception, it means there was no rethrow.");
        return [];
      }

      var exceptionTraceInfo = mySavedExceptionInfos.GetValueSafe(handle);

      if (exceptionTraceInfo == null)
      {
        ourLogger.Trace("Have objectId but no saved exception info");
        return [];
      }

      if (exceptionTraceInfo.DontShowExceptionFrames)
        return [];

      var leftInfo = 0;
      var leftFrame = 0;

      var snapshots = exceptionTraceInfo.Snapshot;

      // This is an in-order two-pointer match. Each prepared frame scans snapshots forward until
      // the module, token and IP (exact or next) match. The match is attached and both pointers
      // advance. A prepared frame with no match uses up all remaining snapshots, so it and later
      // frames keep a null snapshot.
      while (leftInfo < listFrames.Count && leftFrame < snapshots.Count)
      {
        var currFrame = listFrames[leftInfo];

        for (;
             leftFrame < snapshots.Count;
             leftFrame++)
        {
          var frame = snapshots[leftFrame];

          if (frame is not CorIlFrameSnapshotInfo ilFrame ||
              frame.Function == null ||
              frame.Function.GetModule() != currFrame.pModule ||
              frame.Function.GetToken() != currFrame.methodDef ||
              (ilFrame.IPAndMappingResult.GetValueOrDefault().IP != currFrame.ExactIP
               && ilFrame.IPAndMappingResult.GetValueOrDefault().IP !=
               currFrame.NextIP))
            continue;

          currFrame.Snapshot = ilFrame;
          // PreparedExceptionFrame is a struct, so the modified copy must be stored back into the
          // list.
          listFrames[leftInfo] = currFrame;

          leftFrame++;
          leftInfo++;
          break;
        }
      }

      leftInfo = 0;
      var leftPhysicalFrame = 0;

      // Uses the same forward scan against the physical frames. A physical frame that is not a
      // CorIlFrame makes the inner loop run out the remaining exception frames, which ends the
      // matching.
      while (leftInfo < listFrames.Count &&
             leftPhysicalFrame < physicalFrames.Count)
      {
        var physFrame = physicalFrames[leftPhysicalFrame];

        for (;
             leftInfo < listFrames.Count;
             leftInfo++)
        {
          var exceptionFrame = listFrames[leftInfo];

          if (physFrame is not CorIlFrame corFrame)
            continue;

          var f = corFrame.GetFunctionSafe();

          if (f == null ||
              f.GetModule() != exceptionFrame.pModule ||
              f.GetToken() != exceptionFrame.methodDef ||
              (corFrame.GetIPAndMappingResultSafe().GetValueOrDefault().IP != exceptionFrame.ExactIP
               && corFrame.GetIPAndMappingResultSafe().GetValueOrDefault().IP !=
               exceptionFrame.NextIP))
            continue;

          leftPhysicalFrame++;
          leftInfo++;
          break;
        }
      }

      // For example, with 3 physical frames all matched in order, leftPhysicalFrame reaches 3 and
      // the exception frames would only repeat the visible stack.
      if (leftPhysicalFrame == physicalFrames.Count)
      {
        ourLogger.Trace(
          "Exception frames completely duplicate physical frames, so we'll hide exception frames");
        return [];
      }

      return ToCorFrames(Session.DebugKind, listFrames);
    }
    catch (Exception e)
    {
      // Any failure while building the frames is logged, and the caller gets an empty sequence.
      ourLogger.Error(e);
    }

    return [];
  }

  /// <summary>
  /// Builds frames lazily with the default frame type and the exact IP; NextIP is used only for
  /// matching.
  /// </summary>
  private static IEnumerable<ICorFrame> ToCorFrames(DebuggerOptions.DebugKind debugKind,
    IEnumerable<PreparedExceptionFrame> exceptionFrames)
  {
    foreach (var (pModule, token, exactIP, _, snapshot) in exceptionFrames)
      yield return new CorExceptionFrame(
        debugKind,
        pModule.GetFunctionFromToken(token),
        default(ICorDebugFrameEx.CorFrameType),
        exactIP, snapshot);
  }

  private static readonly ILogger ourLogger =
    Logger.GetLogger<CorExceptionFramesProvider>();

  /// <summary>
  /// Returns null when the thread has no current exception that dereferences to an exception
  /// object, or when enumerating its call stack returns a failing HRESULT.
  /// </summary>
  private static IList<CorDebugExceptionObjectStackFrame>? GetRawExceptionFrames(
    ICorThread thread)
  {
    var currentException = thread.CorDebugThread.GetCurrentException();
    var value = currentException.QI<ICorDebugReferenceValue>();
    var exceptionObject = value?.Dereference().QI<ICorDebugExceptionObjectValue>();
    if (exceptionObject == null)
      return null;

    if (!HResultHelpers.SUCCEEDED((HResults)exceptionObject.EnumerateExceptionCallStack(out var enumException)))
      return null;

    return enumException.ToList();
  }
}
