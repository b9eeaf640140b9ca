/*
 * Runs one background thread that drains a blocking queue of actions, in arrival order, until the
 * lifetime ends. Callers on other threads post work with the Queue methods, or call Invoke to
 * block until a result comes back. Code already on that thread runs inline, and Pump lets it
 * process queued work while it waits for a condition. Ending the lifetime closes the queue: the
 * thread finishes the actions already queued and exits, and any later posts are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using JetBrains.Lifetimes;

namespace Mono.Debugging.Threading
{
  public enum QueuedDebuggerTaskType { UserRequest, RuntimeEvent, SendEvent, OnCancel, DebuggerClientWork, DebuggerUnwindException }

  // The session's main debugger thread: user requests and runtime events run on it one by one, in order.
  public class DebuggerQueuedTasks
  {
    private readonly BlockingCollection<Action> myQueue = new();
    private readonly Thread myThread;

    public DebuggerQueuedTasks(Lifetime lifetime)
    {
      myThread = new Thread(() =>
      {
        foreach (var action in myQueue.GetConsumingEnumerable())
          action();
      }) { IsBackground = true, Name = "Debugger main thread" };
      // The apartment state can only be set before Start, which is why this comes first. Other
      // platforms skip it.
      if (OperatingSystem.IsWindows())
        myThread.SetApartmentState(ApartmentState.MTA);
      myThread.Start();
      // After CompleteAdding, any later Add throws, which Enqueue turns into false. It also lets
      // the consuming loop end once the queue is empty.
      lifetime.OnTermination(() => myQueue.CompleteAdding());
    }

    public bool IsMainThread => Thread.CurrentThread == myThread;

    public void AssertMainThread()
    {
      if (!IsMainThread)
        throw new InvalidOperationException("Must be called on the debugger main thread");
    }

    /// <summary>
    /// Both queue methods ignore the name and return nothing, so a task posted after the lifetime
    /// has ended is dropped silently.
    /// </summary>
    public void QueueUserRequestToMainThread(string name, Action action) => Enqueue(action);

    public void QueueRuntimeEventToMainThread(string name, Action action) => Enqueue(action);

    // False once the session's lifetime has ended: the task is dropped.
    private bool Enqueue(Action action)
    {
      try
      {
        myQueue.Add(action);
        return true;
      }
      catch (InvalidOperationException)
      {
        return false;
      }
    }

    /// <summary>
    /// On the main thread func runs inline, because queuing it and blocking there would wait on
    /// itself forever. On any other thread the caller blocks until the queued wrapper has run, and
    /// GetResult rethrows func's exception as it was thrown. Posting after the lifetime has ended
    /// throws OperationCanceledException.
    /// </summary>
    public T Invoke<T>(Func<T> func)
    {
      if (IsMainThread)
        return func();
      var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();
      if (!Enqueue(() =>
          {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
          }))
        throw new OperationCanceledException("The debugger session has ended");
      return tcs.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The 0 is a dummy result so that the generic overload can be reused.
    /// </summary>
    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    // Runs queued tasks on the calling (main) thread until the condition holds or the timeout passes.
    public bool Pump(Func<bool> condition, TimeSpan timeout, QueuedDebuggerTaskType type)
    {
      // The type argument is not used. Off the main thread this only polls, about once a
      // millisecond, since only the main thread runs queued actions.
      var deadline = DateTime.UtcNow + timeout;
      while (!condition())
      {
        var left = deadline - DateTime.UtcNow;
        // Once the deadline passes, the condition gets one last check, so a result that arrived
        // during the final wait still counts.
        if (left <= TimeSpan.Zero)
          return condition();
        if (IsMainThread)
        {
          // Waits at most 10 ms for a task, or less when less time remains, so the condition is
          // rechecked often. For example, with 4 ms left the wait is 4 ms.
          if (myQueue.TryTake(out var action, TimeSpan.FromMilliseconds(Math.Min(10, left.TotalMilliseconds))))
            action();
        }
        else
          Thread.Sleep(1);
      }
      return true;
    }

    public bool WaitFor(Func<bool> condition, TimeSpan timeout, QueuedDebuggerTaskType type) => Pump(condition, timeout, type);

    /// <summary>
    /// Posts an empty action, which wakes a main thread blocked in Pump's TryTake so that it
    /// rechecks its condition at once.
    /// </summary>
    public void ForcePumperThreadCheckCondition() => Enqueue(() => { });
  }
}
