/*
 * Carries call-stack data for one exception: the object id and frame snapshots, fixed at
 * construction, and the stopped thread id. The remaining flags stay null or false until assigned.
 */
using System.Collections.Generic;
using Mono.Debugging.Win32.Snapshot;

namespace Mono.Debugging.Win32.CallStacks.Exceptions
{
  public class ExceptionTraceInfo
  {
    public readonly string ObjectId;

    public readonly List<CorFrameSnapshotInfo> Snapshot;

    public uint? StoppedOnThread;
    
    public bool DontShowExceptionFrames;

    public bool? ThrownFromUserCode;

    public bool? StoppedOnPreviousCatchHandler;

    public ExceptionTraceInfo(string objectId, List<CorFrameSnapshotInfo> snapshot, uint? stoppedOnThread)
    {
      ObjectId = objectId;
      Snapshot = snapshot;
      StoppedOnThread = stoppedOnThread;
    }
  }
}
