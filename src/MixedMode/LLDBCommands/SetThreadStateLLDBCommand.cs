using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Diagnostics.StringInterpolation;
using JetBrains.Util;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  /// <summary>
  /// Thread and managed runtime are asynchronous objects.
  /// Managed runtime can request for freezing/resuming threads (thus setting state of managed runtime's threads).
  /// But these threads might not be initialized on runtime side yet and runtime will crash.
  /// That's why we store these requests and apply them once all threads are initialized.
  /// </summary>
  public class SetThreadStateLLDBCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.SetThreadState, bool>
  {
    private readonly CorDebuggerSession mySession;
    private readonly ILogger myLogger;
    private readonly NativeThreadsStateHolder myNativeThreadsStateHolder;

    private bool myIsReceived;

    private readonly List<ulong> myThreadsToResume;
    private readonly List<ulong> myThreadsToSuspend;


    public SetThreadStateLLDBCommand(CorDebuggerSession session, ILogger logger,
      NativeThreadsStateHolder nativeThreadsStateHolder)
    {
      mySession = session;
      myLogger = logger;
      myNativeThreadsStateHolder = nativeThreadsStateHolder;
      myThreadsToResume = new List<ulong>();
      myThreadsToSuspend = new List<ulong>();
    }

    /// <summary>
    /// Call this method only if you are sure that argument are supported
    /// </summary>
    public override bool Execute(DotnetDebuggerRequest.SetThreadState arg)
    {
      // Requests pile up across calls until Handle or Reset clears them, so several requests
      // before handling are merged.
      myThreadsToResume.AddRange(arg.ThreadsToResume);
      myThreadsToSuspend.AddRange(arg.ThreadsToSuspend);

      myIsReceived = true;

      return true;
    }

    public void Reset()
    {
      myThreadsToResume.Clear();
      myThreadsToSuspend.Clear();

      myIsReceived = false;
    }

    /// <summary>
    /// A request with only threads to suspend needs no handling, since HandleInternal does nothing
    /// without threads to resume.
    /// </summary>
    public bool NeedsHandling() => myIsReceived && !myThreadsToResume.IsEmpty();

    /// <summary>
    /// Stays active from the first Execute until Reset, even when the request lists no threads.
    /// </summary>
    public bool IsNotActive() => !myIsReceived;

    public void Handle()
    {
      try
      {
        HandleInternal();
      }
      finally
      {
        // Pending requests are dropped even when applying them throws, so a failed request is
        // never retried.
        Reset();
      }
    }

    private bool HandleInternal()
    {
      if (myThreadsToResume.IsEmpty())
      {
        myLogger.Info("Don't resume, since no threads are requested to be resumed");
        return false;
      }

      if (mySession.IsManagedRuntimeLoaded)
      {
        foreach (var thread in mySession.ThreadsManager.Threads)
        {
          // Every managed thread not in the resume list is frozen, so the resume list alone sets
          // managed thread state and the suspend list is not read.
          thread.SetFrozen(!myThreadsToResume.Contains((ulong) thread.Id));
        }
      }

      // The resume list is passed to the native holder as is, and the suspend list is ignored here
      // as well.
      myNativeThreadsStateHolder.SuspendThreads(myThreadsToResume);

      return true;
    }

    public override bool RequiresMainThread => false;
  }
}
