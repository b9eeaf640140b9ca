/*
 * Checks the tasks view's snapshot of a debuggee stopped while three threads it started are
 * waiting. The threads that appear only after Waits.Start are found by comparing thread ids with
 * the set taken before continuing. The two lowest of those ids must be the ones reported as
 * deadlocked. The test then checks the async enumerables and tasks in the snapshot.
 */
using System.Linq;
using System.Threading;
using Autofac;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Xunit;

namespace Tests
{
  public class J16_TasksViewTests
  {
    private sealed record Options(bool AllowTargetInvoke = false, bool TryInterpret = false, int EvaluationTimeout = 10000) : IValueFetchOptions;

    [Fact]
    public void J16_TasksGetIdsDeadLockFlaggedAsyncIteratorFound()
    {
      using var debug = new DebugSession();
      debug.Launch();
      debug.RunTo("Debuggee.Waits", "Start");
      // These are the thread ids alive before Start runs, so any id that is new after the pause
      // belongs to a thread Start created.
      var before = debug.Session.ThreadsManager.Threads.Select(t => t.Id).ToHashSet();
      debug.Session.Continue();
      Thread.Sleep(1000); // Main sleeps, the three threads it started wait
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);

      var view = debug.Session.Components.Resolve<ITasksView>();
      var snapshot = debug.Session.QueuedTasks.Invoke(() => view.GetSnapshot(new Options(), CancellationToken.None));
      var waiting = debug.Session.ThreadsManager.Threads.Select(t => t.Id).Where(id => !before.Contains(id)).Order().ToList();
      Assert.Equal(3, waiting.Count);
      // Both sides are sorted, so enumeration order doesn't matter; only the two lowest new ids
      // are expected among the deadlocked threads.
      Assert.Equal(waiting.Take(2), snapshot.DeadLockedThreads.Select(t => t.Id).Order());
      // Waits.Iterator, and the one Main has run through unless collected
      Assert.NotEmpty(snapshot.AsyncEnumerables);
      Assert.All(snapshot.AsyncEnumerables, e => Assert.Contains("<CountAsync>", e.Type.ToString()));
      // Waits.Pending has not run; the others Main has awaited
      var pending = Assert.Single(snapshot.Tasks, t => !t.IsCompleted);
      Assert.Equal("System.Threading.Tasks.Task", pending.Type.ToString());
      var ids = snapshot.Tasks.Select(t => t.Id).ToList();
      Assert.DoesNotContain(0, ids);
      Assert.Equal(ids.Count, ids.Distinct().Count());
      // Ids must be non-zero and unique, and a second snapshot taken at the same stop must give
      // the same ids in the same order.
      snapshot = debug.Session.QueuedTasks.Invoke(() => view.GetSnapshot(new Options(), CancellationToken.None));
      Assert.Equal(ids, snapshot.Tasks.Select(t => t.Id));
    }
  }
}
