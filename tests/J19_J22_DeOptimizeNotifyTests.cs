using System.Collections.Generic;
using CorDebug.StandIn;
using JetBrains.Lifetimes;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.Threads;
using Xunit;

namespace Tests
{
  public class J19_J22_DeOptimizeNotifyTests
  {
    private static bool OptimizationsDisabled(StandInProcess process, string method)
    {
      process.CoreLib.FindFunction("System.String", method).AreOptimizationsDisabled(out var disabled);
      return disabled;
    }

    [Fact]
    public void J19_MethodWithBreakpointDeOptimizedNowWhenStoppedAtNextStopWhenRunning()
    {
      using var debug = new DebugSession(o => o.DeOptimizeMethodsOnStepInAndMethodsWithBreakpoints = true);
      var process = StandInRuntime.Find(debug.Launch().Id);
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      var manager = (CorBreakpointsManager) debug.Session.BreakpointsManager;
      var corLib = debug.Session.AppDomainsManager.GetCorLibModule();
      void Break(string method) => debug.Session.QueuedTasks.Invoke(() =>
        manager.AddMethodBreakpointForModule(Lifetime.Eternal, "System.String", method, _ => { }, (_, _, _) => { }, corLib));

      Assert.False(OptimizationsDisabled(process, "IsNullOrWhiteSpace"));
      Break("IsNullOrWhiteSpace");
      Assert.True(OptimizationsDisabled(process, "IsNullOrWhiteSpace"));

      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Break("IsNullOrEmpty");
      Assert.False(OptimizationsDisabled(process, "IsNullOrEmpty"));
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      Assert.True(OptimizationsDisabled(process, "IsNullOrEmpty"));
    }

    [Fact]
    public void J22_CustomNotificationOnFiresAndOffOnContinue()
    {
      const string notification = "System.Diagnostics.Debugger+CrossThreadDependencyNotification";
      using var debug = new DebugSession();
      var process = StandInRuntime.Find(debug.Launch().Id);
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      var notified = new List<ICorThread>();
      debug.Session.CrossThreadDependencyNotified.Advise(Lifetime.Eternal, t => { lock (notified) notified.Add(t); });

      debug.Session.SetEnableCustomNotification(true);
      Assert.True(process.NotifiesOf(notification));
      process.SendCustomNotification(process.MainThread, process.Heap.Reference(process.NewObject(notification)));
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      lock (notified) Assert.Equal(process.MainThread.Id, Assert.Single(notified).CorDebugThread.GetThreadId());

      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      debug.Session.Continue();
      Assert.False(process.NotifiesOf(notification));
    }
  }
}
