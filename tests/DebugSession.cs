using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Frames;

namespace Tests
{
  // A session built by the framework's container that debugs example/Debuggee under the installed runtime's debugging
  // services, its target events, and the children it runs (all killed at the end, with the runtime's pipes they leave).
  // A launched debuggee waits for its go file before Main's work, so that breakpoints are placed first.
  public sealed class DebugSession : IDisposable
  {
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
    public static string DebuggeeDll => Path.Combine(AppContext.BaseDirectory, "Debuggee.dll");
    public static readonly string[] Source = File.ReadAllLines(DebuggeeSource());

    // The line of Program.cs that holds the text.
    public static int Line(string text) => Array.FindIndex(Source, l => l.Contains(text)) + 1;

    public static string DebuggeeSource([CallerFilePath] string path = "") =>
      Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", "example", "Debuggee", "Program.cs"));

    private readonly LifetimeDefinition myLifetime = new();
    private readonly BlockingCollection<TargetEventArgs> myEvents = new();
    private readonly List<Process> myChildren = new();
    private readonly string myGoFile = Path.Combine(Path.GetTempPath(), $"debuggee-go-{Guid.NewGuid():N}");
    private readonly ManualResetEventSlim myExited = new();
    private bool myPaused;

    public DebugSession(Action<DebuggerSessionOptions> options = null)
    {
      Session = (CoreClrDebuggerSession) DebuggerSessionContainer.CreateSession(GenericCoreClrDebuggerType.Instance,
        myLifetime.Lifetime, Logger.GetLogger("Tests"));
      options?.Invoke(Session.Options);
      Session.TargetEvent += (_, e) =>
      {
        myEvents.Add(e);
        if (e.Type == TargetEventType.TargetExited) myExited.Set();
      };
    }

    public CoreClrDebuggerSession Session { get; }

    public Process Child => myChildren.Last();

    public Process Launch(Dictionary<string, string> environment = null)
    {
      Session.Run(new DebuggerStartInfo
      {
        Command = "dotnet", Arguments = $"\"{DebuggeeDll}\" 120000 \"{myGoFile}\"", WorkingDirectory = AppContext.BaseDirectory,
        EnvironmentVariables = environment ?? new Dictionary<string, string>()
      });
      return Track(Process.GetProcessById((int) Session.GetProcessInfo().Id!.Value));
    }

    // A debuggee not under the debugger that has run all of Main (it has printed its totals) and sleeps; started as a
    // launch is (the runtime's debugging services reap what they debug, which Process would take for its own child).
    public Process StartDebuggee()
    {
      using var printed = new ManualResetEventSlim();
      Marshal.ThrowExceptionForHR(DbgShim.CreateProcessForLaunch(null, $"dotnet \"{DebuggeeDll}\" 120000", false, null, null,
        (line, _) => { if (line.StartsWith("total")) printed.Set(); }, out var pid, out _));
      var process = Track(Process.GetProcessById(pid));
      if (!printed.Wait(Timeout)) throw new TimeoutException("The debuggee has not run its Main");
      return process;
    }

    private Process Track(Process process)
    {
      myChildren.Add(process);
      return process;
    }

    public CorModuleInfo Module(string fileName = "Debuggee.dll") =>
      Session.AppDomainsManager.GetAllAppDomains().SelectMany(d => d.GetAllModules()).FirstOrDefault(m => Path.GetFileName(m.Path) == fileName);

    // Pauses the launched debuggee where Main waits for its go file.
    public TargetEventArgs Pause()
    {
      var deadline = DateTime.UtcNow + Timeout;
      while (Module() == null)
      {
        if (DateTime.UtcNow > deadline) throw new TimeoutException("The debuggee's module has not loaded");
        Thread.Sleep(10);
      }
      while (true)
      {
        Session.Stop();
        var stop = WaitFor(TargetEventType.TargetStopped);
        if (Session.QueuedTasks.Invoke(() => Frames(stop).Any(f => Location(f).Method == "Program.Main")))
        {
          myPaused = true;
          return stop;
        }
        Session.Continue();
        Thread.Sleep(20);
      }
    }

    // Lets the paused debuggee go on past its wait.
    public void Go()
    {
      Session.Continue();
      File.WriteAllText(myGoFile, "");
    }

    // Runs the debuggee until a method of its (or of the named module) is entered, with the back end's method
    // breakpoint, which goes once hit; the stop is at the method's start.
    public TargetEventArgs RunTo(string clrTypeName, string methodName, string moduleFileName = "Debuggee.dll")
    {
      if (!myPaused) Pause();
      var breakpoint = new LifetimeDefinition();
      Session.QueuedTasks.Invoke(() => Session.BreakpointsManager.AddMethodBreakpointForModule(breakpoint.Lifetime, clrTypeName, methodName,
        _ => { }, null, Module(moduleFileName)));
      Go();
      var stop = WaitFor(TargetEventType.TargetHitBreakpoint);
      Session.QueuedTasks.Invoke(breakpoint.Terminate);
      return stop;
    }

    public TargetEventArgs WaitFor(TargetEventType type)
    {
      while (myEvents.TryTake(out var e, Timeout))
        if (e.Type == type)
          return e;
      throw new TimeoutException($"No {type} event in {Timeout}");
    }

    public int PendingEvents(TargetEventType type) => myEvents.Count(e => e.Type == type);

    public IReadOnlyList<IStackFrame<ICorFrame>> Frames(TargetEventArgs stop) => ((ICallStack<ICorFrame>) stop.Thread.CallStack).Frames;

    // The method (type.name) and line of a frame, as the call stack shows them.
    public (string Method, int Line) Location(IStackFrame<ICorFrame> frame)
    {
      var properties = (StackFrameProperties) Session.Components.Resolve<CorStackFramePropertiesProvider>()
        .GetFrameProperties(frame, new FramePropertiesCalculationOptions(default));
      return ($"{properties.Type.Split('.').Last()}.{properties.Function}", properties.SourceLocation?.Line ?? 0);
    }

    // Where the thread of a stop is, read on the main thread.
    public (string Method, int Line) Top(TargetEventArgs stop) => Session.QueuedTasks.Invoke(() => Location(Frames(stop)[0]));

    // The session ends its debuggee as the IDE does (a debuggee it has let go of is killed), so that the runtime's debugging
    // services end with it; then the pipes that a killed runtime leaves go.
    public void Dispose()
    {
      if (myChildren.Count > 0 && !Session.HasExited && !myExited.IsSet)
      {
        try { Session.Exit(); }
        catch (Exception) { }
        myExited.Wait(TimeSpan.FromSeconds(10));
      }
      foreach (var child in myChildren)
      {
        try { child.Kill(true); child.WaitForExit(10000); }
        catch (InvalidOperationException) { }
      }
      myLifetime.Terminate();
      foreach (var child in myChildren)
        RemoveRuntimeFiles(child.Id);
      File.Delete(myGoFile);
    }

    // The debugger pipes and diagnostics socket that a killed runtime leaves behind.
    public static void RemoveRuntimeFiles(int pid)
    {
      foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), $"clr-debug-pipe-{pid}-*")
                 .Concat(Directory.EnumerateFiles(Path.GetTempPath(), $"dotnet-diagnostic-{pid}-*")))
        File.Delete(file);
    }
  }
}
