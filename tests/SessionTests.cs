/*
 * Session-level tests run on Linux against the Debuggee process. They cover launch and attach,
 * pause, continue and exit, detach, a runtime error, and calls made before start. Several read the
 * child's /proc entries to check what the session set up or sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mono.Debugging.Client;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using Xunit;
using static Tests.DebugSession;

namespace Tests
{
  public class SessionTests
  {
    [Fact]
    public void J01_LaunchRunsChildAndGivesItsPid()
    {
      using var debug = new DebugSession(o => o.EditAndContinueEnabled = true);
      // The extra variable must reach the child next to the ones the session adds itself.
      var child = debug.Launch(new Dictionary<string, string> { ["COMPLUS_FORCEENC"] = "0" });

      Assert.False(child.HasExited);
      Assert.Contains(DebugSession.DebuggeeDll, File.ReadAllText($"/proc/{child.Id}/cmdline"));
      // The environ entry holds NUL-separated KEY=VALUE pairs.
      var environment = File.ReadAllText($"/proc/{child.Id}/environ").Split('\0');
      // With edit and continue on, the session is expected to set this in the child's environment.
      Assert.Contains("DOTNET_MODIFIABLE_ASSEMBLIES=debug", environment);
      Assert.Contains("COMPLUS_FORCEENC=0", environment);
    }

    [Fact]
    public void J02_AttachSeesThreadsOfRunningProcess()
    {
      using var debug = new DebugSession();
      var child = debug.StartDebuggee();
      debug.Session.AttachToProcess(child.Id);
      debug.Session.Stop();

      var stopped = debug.WaitFor(TargetEventType.TargetStopped);
      Assert.Equal(child.Id, stopped.Process.Id);
      // The stopped thread is the main thread, whose id on Linux equals the process id.
      Assert.Equal(child.Id, stopped.Thread.Id);
      var threads = debug.Session.ThreadsManager.Threads.Select(t => t.Id).ToList();
      Assert.Contains(child.Id, threads);
      // Every thread id the session lists must be a task of the process in /proc.
      Assert.Subset(Directory.GetDirectories($"/proc/{child.Id}/task").Select(d => long.Parse(Path.GetFileName(d))).ToHashSet(), threads.ToHashSet());
    }

    [Fact]
    public void AttachToUnknownPidGivesStartupException()
    {
      using var debug = new DebugSession();
      // int.MaxValue is used as a pid that no running process has.
      Assert.Throws<DebuggerStartupException>(() => debug.Session.AttachToProcess(int.MaxValue));
    }

    [Fact]
    public void J04_PauseStopsOnMainThread()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();
      var stopped = debug.Pause();

      Assert.Equal(child.Id, stopped.Process.Id);
      Assert.Equal(child.Id, stopped.Thread.Id);
      // Frames above Main may belong to the runtime, so the first frame in Program is taken.
      Assert.Equal("Program.Main", debug.Session.QueuedTasks.Invoke(() => debug.Frames(stopped).Select(debug.Location).First(l => l.Method.StartsWith("Program.")).Method));
      Assert.False(debug.Session.ThreadsManager.ProcessState.Value.IsRunning);
    }

    [Fact]
    public void J05_ContinueThenExitEndsChildOnce()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();

      // continued, Main runs on to its end
      Assert.Equal(("Waits.Start", Line("public static void Start()") + 1), debug.Top(debug.RunTo("Debuggee.Waits", "Start")));
      debug.Session.Continue();
      Assert.True(debug.Session.ThreadsManager.ProcessState.Value.IsRunning);
      debug.Session.Exit();
      debug.WaitFor(TargetEventType.TargetExited);
      Assert.True(child.WaitForExit(DebugSession.Timeout));
      // A second Exit after the child has ended must raise no further TargetExited event.
      debug.Session.Exit();
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExited));
    }

    [Fact]
    public void RuntimeErrorEndsSessionAsUnrecoverable()
    {
      using var debug = new DebugSession();
      debug.Launch();
      debug.Pause();
      // what the runtime's DebuggerError callback hands on
      debug.Session.Components.Resolve<ICorManagedCallbackReceiver>().OnDebuggerError(new CorDebuggerErrorEventArgs(null, unchecked((int) 0x80004005), 0));
      // The session reports the end as an exit with code 1.
      Assert.Equal(1, debug.WaitFor(TargetEventType.TargetExited).ExitCode);
    }

    [Fact]
    public void DetachLeavesChildRunning()
    {
      using var debug = new DebugSession();
      var child = debug.Launch();
      debug.Pause();

      debug.Session.Detach();
      // The child must still be running 500 ms after detach, while the session already counts as
      // exited.
      Assert.False(child.WaitForExit(500));
      Assert.True(debug.Session.HasExited);
    }

    [Fact]
    public void ProcessInfoBeforeStartThrows()
    {
      using var debug = new DebugSession();
      // Process info is unavailable before the session starts.
      Assert.Throws<InvalidOperationException>(() => debug.Session.GetProcessInfo());
    }
  }
}
