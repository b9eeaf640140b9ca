/*
 * Tests UWP activation and the UWP CoreCLR debugger session. The constructor installs a package
 * that runs the debuggee under dotnet and creates the session on a lifetime that Dispose
 * terminates, which ends each test's session. The main test activates the app under debug, checks
 * the returned process and thread ids against the live process, then attaches and stops. The other
 * tests check a malformed answer on the activation pipe and that the session refuses to launch a
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Debugger.CorApi.ComInterop.WindowsShell;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Xunit;

namespace Tests
{
  public sealed class J03_UwpTests : IDisposable
  {
    private const string Package = "Debuggee_1.0.0.0_neutral__tests";
    private const string App = "Debuggee_tests!App";
    private readonly LifetimeDefinition myLifetime = new();
    private readonly UWPCoreClrDebuggerSession mySession;

    public J03_UwpTests()
    {
      PackageShell.Instance.Install(Package, App, "dotnet", DebugSession.DebuggeeDll, "120000");
      mySession = (UWPCoreClrDebuggerSession) DebuggerSessionContainer.CreateSession(UWPCoreClrDebuggerType.Instance,
        myLifetime.Lifetime, Logger.GetLogger("Tests"));
    }

    public void Dispose() => myLifetime.Terminate();

    [Fact]
    public void J03_ActivationGivesDebuggeePidAndTidThenSessionAttaches()
    {
      var stopped = new TaskCompletionSource<TargetEventArgs>();
      mySession.TargetEvent += (_, e) => { if (e.Type == TargetEventType.TargetStopped) stopped.TrySetResult(e); };
      // The random number is the postfix from which the activation pipe's name is made, as
      // GetPipeName shows in the next test.
      var ids = UwpActivationUtils.ActivateUwpUnderDebug(myLifetime.Lifetime, Random.Shared.Next(), Package, App);
      using var debuggee = Process.GetProcessById((int) ids.ProcessId);
      try
      {
        // The process's command line, read from /proc, must name the debuggee DLL.
        Assert.Contains(DebugSession.DebuggeeDll, File.ReadAllText($"/proc/{debuggee.Id}/cmdline"));
        // The returned thread id must belong to that process.
        Assert.Contains(debuggee.Threads.Cast<ProcessThread>(), t => t.Id == ids.ThreadId);
        mySession.AttachToProcess(ids.ProcessId);
        mySession.Stop();
        // Stop raises TargetStopped through the handler above, and the event must arrive within
        // the timeout.
        Assert.True(stopped.Task.Wait(DebugSession.Timeout));
        Assert.Equal(debuggee.Id, stopped.Task.Result.Process.Id);
      }
      finally
      {
        // ended through the session, so that the runtime's debugging services let go of it
        mySession.Exit();
        // If the process has not exited within 10000 ms, it is killed.
        if (!debuggee.WaitForExit(10000))
          debuggee.Kill();
        DebugSession.RemoveRuntimeFiles(debuggee.Id);
      }
    }

    [Fact]
    public void MalformedPidTidGivesArgumentException()
    {
      var postfix = Random.Shared.Next();
      using var launcher = new NamedPipeServerStream(UwpActivationUtils.GetPipeName(postfix), PipeDirection.Out);
      // Once a client connects, the pipe writes "12:34:56" as UTF-16 text, three colon-separated
      // numbers where a process id and thread id are expected.
      launcher.WaitForConnectionAsync().ContinueWith(_ => launcher.Write(Encoding.Unicode.GetBytes("12:34:56")));
      // No app has this id, so no launcher starts: the pipe above answers.
      Assert.Throws<ArgumentException>(() =>
        UwpActivationUtils.ActivateUwpUnderDebug(myLifetime.Lifetime, postfix, Package, "Debuggee_tests!Missing"));
    }

    [Fact]
    public void UwpSessionRefusesToRun() =>
      Assert.Throws<NotSupportedException>(() => mySession.Run(new DebuggerStartInfo { Command = "dotnet" }));
  }
}
