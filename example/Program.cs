// The start, doing the IDE's part: a session built by the framework's container runs example/Debuggee on the stand-in
// runtime, pauses it, prints its call stack and the top frame's locals, continues and ends the session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using CorDebug.StandIn;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;

var lifetime = new LifetimeDefinition();
var container = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, lifetime.Lifetime, Logger.GetLogger("Example"));
var session = (CoreClrDebuggerSession) container.Resolve<IDebuggerSessionInternal>();
var events = new BlockingCollection<TargetEventArgs>();
session.TargetEvent += (_, e) => events.Add(e);
TargetEventArgs WaitFor(TargetEventType type) => events.GetConsumingEnumerable().First(e => e.Type == type);

var debuggee = Path.Combine(AppContext.BaseDirectory, "Debuggee.dll");
session.Run(new DebuggerStartInfo { Command = "dotnet", Arguments = $"\"{debuggee}\"", WorkingDirectory = AppContext.BaseDirectory });
var pid = (int) session.GetProcessInfo().Id!.Value;
Console.WriteLine($"Debuggee runs, pid {pid}");

// The driver tells the stand-in runtime what the debuggee does: Main reaches the line that adds to the counter, with
// the counter made.
var model = StandInRuntime.Find(pid);
var source = File.ReadAllLines(Path.Combine(SourceDirectory(), "Debuggee", "Program.cs")).ToList();
model.Reach(model.MainThread, "Debuggee.Program", "Main", source.FindIndex(l => l.Contains("var total = counter.Add")) + 1);
model.WaitIdle(TimeSpan.FromSeconds(30));
model.MainThread.Top.SetLocal(0, model.NewObject("Debuggee.Counter"));

session.Stop();
var stop = WaitFor(TargetEventType.TargetStopped);
Console.WriteLine($"Paused on thread {stop.Thread.Id}");
session.QueuedTasks.Invoke(() =>
{
  var properties = container.Resolve<IEnumerable<IStackFramePropertiesProvider<ICorFrame>>>();
  var frames = ((ICallStack<ICorFrame>) stop.Thread.CallStack).Frames;
  Console.WriteLine("Call stack:");
  foreach (var frame in frames)
  {
    var location = properties.First(p => p.IsApplicable(frame)).GetFrameProperties(frame, new FramePropertiesCalculationOptions(default)).SourceLocation;
    Console.WriteLine($"  {location?.MethodName} at {Path.GetFileName(location?.FileName?.OriginUrl)}:{location?.Line}");
  }
  var (top, symbols) = ((IThread<ICorThread>) stop.Thread).Thread.CorDebugThread.GetActiveFrameInformation(session);
  Console.WriteLine("Locals of the top frame: " + string.Join(", ", symbols.GetLocals(top.GetIPAndMappingResult().IP).Select(l => l.Name)));
});
Console.WriteLine("Values, step over and evaluation: printed once their jobs (J11, J06, J12) are done.");

session.Continue();
session.Exit();
WaitFor(TargetEventType.TargetExited);
Console.WriteLine("Debuggee ended");
lifetime.Terminate();

static string SourceDirectory([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
