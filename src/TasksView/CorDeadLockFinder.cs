/*
 * Lists the threads that own monitors a given thread waits on and whose own waits lead back to
 * that thread. GetBlockedBy takes the start thread's monitor owners. It keeps those from which a
 * depth-first walk over further monitor owners reaches the start's id, then maps them to the
 * threads manager's infos. A thread that cannot report blocking objects yields no owners.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.TasksView
{
  // Finds the threads that hold the monitors a thread waits for, when their own waits lead back to the thread: a
  // deadlock. A thread merely waiting for a busy monitor is blocked by nobody here.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDeadLockFinder
  {
    private readonly CorThreadsManager myThreadsManager;

    public CorDeadLockFinder(CorThreadsManager threadsManager) => myThreadsManager = threadsManager;

    public IReadOnlyList<IThread> GetBlockedBy(IThread thread)
    {
      var start = ((IThread<ICorThread>) thread).Thread.CorDebugThread;
      return OwnersOfAwaitedMonitors(start)
        .Where(owner => Reaches(owner, start.GetThreadId(), new HashSet<uint>()))
        .Select(owner => (IThread) myThreadsManager.GetThread(CorThread.Create(owner)))
        .ToList();
    }

    /// <summary>
    /// Each owner is searched with a fresh visited set, and a thread already visited ends its
    /// branch with false, so a cycle that does not pass through the target stops. Example: A waits
    /// for B and B for A, so Reaches(B, A) finds A among B's owners and returns true.
    /// </summary>
    private static bool Reaches(ICorDebugThread from, uint target, HashSet<uint> visited) =>
      from.GetThreadId() == target ||
      visited.Add(from.GetThreadId()) && OwnersOfAwaitedMonitors(from).Any(owner => Reaches(owner, target, visited));

    private static IEnumerable<ICorDebugThread> OwnersOfAwaitedMonitors(ICorDebugThread thread)
    {
      if (thread.QI<ICorDebugThread4>() is not { } thread4 || thread4.GetBlockingObjects(out var blocking) < 0)
        yield break;
      var items = new CorDebugBlockingObject[1];
      while (blocking.Next(1, items, out var fetched) == 0 && fetched == 1)
      {
        var monitor = items[0].pBlockingObject;
        if (monitor.QI<ICorDebugReferenceValue>() is { } reference)
          monitor = reference.Dereference();
        if (monitor.QI<ICorDebugHeapValue3>() is { } heapValue && heapValue.GetThreadOwningMonitorLock(out var owner, out _) == 0)
          yield return owner;
      }
    }
  }
}
