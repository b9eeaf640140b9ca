using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32;
using Xunit;

namespace Tests
{
  // A session built by the framework's container on the stand-in runtime, its target events, and the
  // children it runs (all killed at the end).
  public sealed class DebugSession : IDisposable
  {
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    public static string DebuggeeDll => Path.Combine(AppContext.BaseDirectory, "Debuggee.dll");

    private readonly LifetimeDefinition myLifetime = new();
    private readonly BlockingCollection<TargetEventArgs> myEvents = new();
    private readonly List<Process> myChildren = new();

    public DebugSession(Action<DebuggerSessionOptions> options = null)
    {
      Session = (CoreClrDebuggerSession) DebuggerSessionContainer.CreateSession(GenericCoreClrDebuggerType.Instance,
        myLifetime.Lifetime, Logger.GetLogger("Tests"));
      options?.Invoke(Session.Options);
      Session.TargetEvent += (_, e) => myEvents.Add(e);
    }

    public CoreClrDebuggerSession Session { get; }

    public Process Child => myChildren.Last();

    public Process Launch(Dictionary<string, string> environment = null)
    {
      Session.Run(new DebuggerStartInfo
      {
        Command = "dotnet", Arguments = $"\"{DebuggeeDll}\" 120000", WorkingDirectory = AppContext.BaseDirectory,
        EnvironmentVariables = environment ?? new Dictionary<string, string>()
      });
      return Track(Process.GetProcessById((int) Session.GetProcessInfo().Id!.Value));
    }

    public Process StartDebuggee() =>
      Track(Process.Start(new ProcessStartInfo("dotnet", $"\"{DebuggeeDll}\" 120000") { RedirectStandardOutput = true }));

    private Process Track(Process process)
    {
      myChildren.Add(process);
      return process;
    }

    public TargetEventArgs WaitFor(TargetEventType type)
    {
      while (myEvents.TryTake(out var e, Timeout))
        if (e.Type == type)
          return e;
      throw new TimeoutException($"No {type} event in {Timeout}");
    }

    public int PendingEvents(TargetEventType type) => myEvents.Count(e => e.Type == type);

    public void Dispose()
    {
      foreach (var child in myChildren)
      {
        try { child.Kill(true); }
        catch (InvalidOperationException) { }
      }
      myLifetime.Terminate();
    }
  }
}
