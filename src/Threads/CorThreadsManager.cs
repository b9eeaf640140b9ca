/*
 * Keeps per-stop thread state for a session: a cache of thread infos keyed by thread id, the
 * active thread, and whether the process runs. GetThread creates each info on first request under
 * a lock. ForgetThreads empties the cache, clears the active thread and bumps the debuggee
 * timestamp; each of the three continue methods passes through it before resuming. Each info
 * builds its call stack lazily on first access by walking the thread's frames, so a stack is
 * rebuilt after the process has run.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Threads
{
  public readonly record struct CorProcessState(bool IsRunning);

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorThreadsManager : IThreadsManager
  {
    private readonly CorDebuggerSession mySession;
    /// <summary>
    /// Every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<long, CorThreadInfo> myThreads = new();

    public CorThreadsManager(CorDebuggerSession session) => mySession = session;

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServices { get; protected internal set; }

    public IViewableProperty<CorProcessState> ProcessState { get; } = new ViewableProperty<CorProcessState>(new CorProcessState(true));

    public CorThreadInfo ActiveThread { get; private set; }

    /// <summary>
    /// Asks the process for its threads on each read and returns an array; with no process, an
    /// empty array is returned.
    /// </summary>
    public IEnumerable<CorThreadInfo> Threads =>
      mySession.CorProcess?.GetThreads().Select(t => GetThread(CorThread.Create(t))).ToArray() ?? new CorThreadInfo[0];

    public CorThreadInfo GetThread(ICorThread thread)
    {
      if (thread == null)
        return null;
      lock (myThreads)
      {
        // The first request for an id builds the info. Later requests, even from another wrapper
        // with the same id, share that info and its call stack.
        if (!myThreads.TryGetValue(thread.ThreadId, out var info))
          myThreads[thread.ThreadId] = info = new CorThreadInfo(mySession, thread, ValueServices);
        return info;
      }
    }

    /// <summary>
    /// Searches the live thread list, so an id no longer in the process gives null.
    /// </summary>
    public CorThreadInfo GetThreadById(long threadId) => Threads.FirstOrDefault(t => t.Id == threadId);

    public void SetActiveThread(ICorThread thread) => ActiveThread = GetThread(thread);

    public void SetActiveThread(IThread<ICorThread> thread) => ActiveThread = GetThread(thread?.Thread);

    public void ResetActiveThread() => ActiveThread = null;

    public void Pause()
    {
      // The state becomes not running only after Stop returns; if Stop throws, it stays as it was.
      mySession.CorProcess.Stop(0);
      ProcessState.Value = new CorProcessState(false);
    }

    public void ContinueWithTimeStamp() => DoContinue();

    public void ContinueAllThreadsWithTimeStamp()
    {
      foreach (var thread in Threads)
        thread.SetFrozen(false);
      DoContinue();
    }

    public void ContinueSingleThreadWithTimeStamp(IThread<ICorThread> thread)
    {
      // Every thread except the chosen one is suspended and the chosen one is set running.
      // Example: with threads 1, 2 and 3 and thread 2 chosen, threads 1 and 3 freeze.
      foreach (var other in Threads)
        other.SetFrozen(other.Id != thread.Id);
      DoContinue();
    }

    // What was read of the threads at a stop goes once the process runs on: the runtime's objects of that stop are dead.
    public void ForgetThreads()
    {
      lock (myThreads)
        myThreads.Clear();
      ActiveThread = null;
      mySession.IncrementDebuggeeTimestamp();
    }

    /// <summary>
    /// The cache is dropped and the state set to running before Continue, so any info requested
    /// after this call is built anew.
    /// </summary>
    private void DoContinue()
    {
      ForgetThreads();
      ProcessState.Value = new CorProcessState(true);
      mySession.CorProcess.Continue(0);
    }
  }

  // A thread of the stopped debuggee with its call stack; it is dropped when the process continues.
  public class CorThreadInfo : IThread<ICorThread>
  {
    private readonly CorDebuggerSession mySession;
    private readonly IValueServicesFacade<ICorValue> myValueServices;
    private CorCallStack myCallStack;

    public CorThreadInfo(CorDebuggerSession session, ICorThread thread, IValueServicesFacade<ICorValue> valueServices)
    {
      mySession = session;
      Thread = thread;
      myValueServices = valueServices;
    }

    public ICorThread Thread { get; }

    public long Id => Thread.ThreadId;

    /// <summary>
    /// Built on first access and kept for the life of this info; the info itself goes when
    /// ForgetThreads clears the cache.
    /// </summary>
    public ICallStack CallStack => myCallStack ??= new CorCallStack(this, BuildFrames);

    public ICorValue ActiveException => Thread.CorDebugThread.GetActiveException(mySession);

    /// <summary>
    /// Frozen maps to suspended and unfrozen to running; the debug state applies when the process
    /// is next continued.
    /// </summary>
    public void SetFrozen(bool frozen) =>
      Thread.CorDebugThread.SetDebugState(frozen ? CorDebugThreadState.THREAD_STATE_SUSPENDED : CorDebugThreadState.THREAD_STATE_RUNNING);

    private IReadOnlyList<IStackFrame<ICorFrame>> BuildFrames(CorCallStack callStack)
    {
      // The app domain id is read once per stack build and passed to every frame.
      var appDomainId = (ulong) Thread.CorDebugThread.GetAppDomain().GetID();
      var walker = mySession.StackWalkerFactory.CreateStackWalker(mySession.Options.DebugKind.ToWalkerType());
      // Frames that fail to convert are dropped before indexing, so indexes count only the kept
      // frames, with 0 at the top. The index lookup goes back through the manager, so it resolves
      // against whichever info is cached for this thread when it runs.
      return walker.Walk(Thread.CorDebugThread)
        .Select(f => f.ToCorFrame(mySession.DebugKind))
        .Where(f => f != null)
        .Select((f, i) => (IStackFrame<ICorFrame>) new StackFrame<ICorFrame>(mySession, callStack, i, f, appDomainId,
          frame => new CorFramePhysicalAdapter(frame, myValueServices, mySession),
          index => ((CorCallStack) mySession.ThreadsManager.GetThread(Thread).CallStack).Frames[index].Frame))
        .ToArray();
    }

    public override string ToString() => Thread.ToString();
  }

  public class CorCallStack : ICallStack<ICorFrame>
  {
    private readonly System.Lazy<IReadOnlyList<IStackFrame<ICorFrame>>> myFrames;

    public CorCallStack(CorThreadInfo thread, System.Func<CorCallStack, IReadOnlyList<IStackFrame<ICorFrame>>> buildFrames)
    {
      Thread = thread;
      // The lambda passes this stack to the builder so frames can refer back to the stack that
      // holds them; Lazy builds the list at most once.
      myFrames = new System.Lazy<IReadOnlyList<IStackFrame<ICorFrame>>>(() => buildFrames(this));
    }

    public IThread Thread { get; }

    public IReadOnlyList<IStackFrame<ICorFrame>> Frames => myFrames.Value;

    /// <summary>
    /// Null for a thread with no convertible frames.
    /// </summary>
    public IStackFrame TopFrame => Frames.Count > 0 ? Frames[0] : null;
  }
}
