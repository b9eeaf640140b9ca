using System.Linq;
using System.Threading;
using Autofac;
using CorDebug.StandIn;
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
      var process = StandInRuntime.Find(debug.Launch().Id);
      StandInThread a = process.AddThread(), b = process.AddThread(), c = process.AddThread();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      var task = process.NewObject("System.Threading.Tasks.Task");
      var iteratorClass = process.MainModule.Metadata.TypeDefinitions
        .Select(t => process.MainModule.Metadata.GetString(process.MainModule.Metadata.GetTypeDefinition(t).Name)).Single(n => n.StartsWith("<CountAsync>"));
      process.NewObject("Debuggee.Program+" + iteratorClass);
      // a and b wait for each other's monitor; c waits for the main thread's, which waits for nothing
      StandInObjectValue first = process.NewObject("System.Object"), second = process.NewObject("System.Object"), third = process.NewObject("System.Object");
      (first.MonitorOwner, second.MonitorOwner, third.MonitorOwner) = (a, b, process.MainThread);
      a.WaitForMonitor(second);
      b.WaitForMonitor(first);
      c.WaitForMonitor(third);

      var view = debug.Session.Components.Resolve<ITasksView>();
      var snapshot = debug.Session.QueuedTasks.Invoke(() => view.GetSnapshot(new Options(), CancellationToken.None));
      Assert.Equal(1, Assert.Single(snapshot.Tasks).Id);
      Assert.Equal(1, ((StandInGenericValue) task.Field("m_taskId")).Primitive);
      Assert.Equal(new long[] { a.Id, b.Id }.Order(), snapshot.DeadLockedThreads.Select(t => t.Id).Order());
      Assert.EndsWith(iteratorClass, Assert.Single(snapshot.AsyncEnumerables).Type.ToString());
      snapshot = debug.Session.QueuedTasks.Invoke(() => view.GetSnapshot(new Options(), CancellationToken.None));
      Assert.Equal(1, Assert.Single(snapshot.Tasks).Id);
    }
  }
}
