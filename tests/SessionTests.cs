using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorDebug.StandIn;
using Mono.Debugging.Client;
using Xunit;

namespace Tests
{
  public class SessionTests
  {
    [Fact]
    public void J01_LaunchRunsChildAndGivesItsPid()
    {
      using var debug = new DebugSession(o => o.EditAndContinueEnabled = true);
      var child = debug.Launch(new Dictionary<string, string> { ["COMPLUS_FORCEENC"] = "0" });

      Assert.False(child.HasExited);
      Assert.Contains(DebugSession.DebuggeeDll, File.ReadAllText($"/proc/{child.Id}/cmdline"));
      var environment = File.ReadAllText($"/proc/{child.Id}/environ").Split('\0');
      Assert.Contains("DOTNET_MODIFIABLE_ASSEMBLIES=debug", environment);
      Assert.Contains("COMPLUS_FORCEENC=0", environment);
    }

    [Fact]
    public void J02_AttachSeesThreadsOfRunningProcess()
    {
      using var debug = new DebugSession();
      var child = debug.StartDebuggee();
      debug.Session.AttachToProcess(child.Id);
      var process = StandInRuntime.Find(child.Id);
      var worker = process.AddThread();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      debug.Session.Stop();

      var stopped = debug.WaitFor(TargetEventType.TargetStopped);
      Assert.Equal(child.Id, stopped.Process.Id);
      Assert.Equal(process.MainThread.Id, (uint) stopped.Thread.Id);
      Assert.Equal(new long[] { process.MainThread.Id, worker.Id }.Order(), debug.Session.ThreadsManager.Threads.Select(t => t.Id).Order());
    }

    [Fact]
    public void AttachToUnknownPidGivesStartupException()
    {
      using var debug = new DebugSession();
      Assert.Throws<DebuggerStartupException>(() => debug.Session.AttachToProcess(int.MaxValue));
    }

    [Fact]
    public void J04_PauseStopsOnMainThread()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();
      debug.Session.Stop();

      var stopped = debug.WaitFor(TargetEventType.TargetStopped);
      Assert.Equal(child.Id, stopped.Process.Id);
      Assert.Equal(StandInRuntime.Find(child.Id).MainThread.Id, (uint) stopped.Thread.Id);
      Assert.True(StandInRuntime.Find(child.Id).IsStopped);
    }

    [Fact]
    public void J05_ContinueThenExitEndsChildOnce()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();
      var process = StandInRuntime.Find(child.Id);
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);

      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.False(process.IsStopped);
      debug.Session.Exit();
      debug.WaitFor(TargetEventType.TargetExited);
      Assert.True(child.WaitForExit(DebugSession.Timeout));
      debug.Session.Exit();
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExited));
    }

    [Fact]
    public void DetachLeavesChildRunning()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);

      debug.Session.Detach();
      Assert.False(child.WaitForExit(500));
      Assert.True(debug.Session.HasExited);
    }

    [Fact]
    public void ProcessInfoBeforeStartThrows()
    {
      using var debug = new DebugSession();
      Assert.Throws<InvalidOperationException>(() => debug.Session.GetProcessInfo());
    }
  }
}
