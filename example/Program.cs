// The start, doing the IDE's part: a session built by the framework's container runs example/Debuggee under the
// installed runtime's debugging services, stops it in Main, prints its call stack and Main's locals, steps over a line,
// evaluates an expression, continues and ends the session.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Autofac;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.Render;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Mono.Debugging.Win32.Values;
using JetBrains.Debugger.CorApi.ComInterop;

var lifetime = new LifetimeDefinition();
var container = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, lifetime.Lifetime, Logger.GetLogger("Example"));
var session = (CoreClrDebuggerSession) container.Resolve<IDebuggerSessionInternal>();
var events = new BlockingCollection<TargetEventArgs>();
session.TargetEvent += (_, e) => events.Add(e);
TargetEventArgs WaitFor(TargetEventType type) => events.GetConsumingEnumerable().First(e => e.Type == type);

var debuggee = Path.Combine(AppContext.BaseDirectory, "Debuggee.dll");
var go = Path.Combine(Path.GetTempPath(), $"debuggee-go-{Guid.NewGuid():N}");
session.Run(new DebuggerStartInfo { Command = "dotnet", Arguments = $"\"{debuggee}\" 30000 \"{go}\"", WorkingDirectory = AppContext.BaseDirectory });
var pid = (int) session.GetProcessInfo().Id!.Value;
Console.WriteLine($"Debuggee runs, pid {pid}");

// Once the debuggee's module has loaded, the example pauses it where it waits for the go file and places a method
// breakpoint on Program.Square (the IDE places its breakpoints as modules load), which goes once hit.
CorModuleInfo module;
while ((module = session.AppDomainsManager.GetAllAppDomains().SelectMany(d => d.GetAllModules()).FirstOrDefault(m => m.Path.EndsWith("Debuggee.dll"))) == null)
  Thread.Sleep(10);
session.Stop();
WaitFor(TargetEventType.TargetStopped);
var breakpoint = new LifetimeDefinition();
session.QueuedTasks.Invoke(() =>
{
  session.BreakpointsManager.AddMethodBreakpointForModule(breakpoint.Lifetime, "Debuggee.Program", "Square", _ => { }, null, module);
});
session.Continue();
File.WriteAllText(go, "");
WaitFor(TargetEventType.TargetHitBreakpoint);
session.QueuedTasks.Invoke(breakpoint.Terminate);
File.Delete(go);
session.StepOut();
var stop = WaitFor(TargetEventType.TargetStopped);
var source = File.ReadAllLines(Path.Combine(SourceDirectory(), "Debuggee", "Program.cs")).ToList();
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
  var presenter = container.Resolve<ValuePresenter<ICorValue>>();
  Console.WriteLine("Locals of Main:");
  foreach (IValueReference<ICorValue> local in container.Resolve<CorStackFrameValuesProvider>().GetLocals(frames[0]))
    Console.WriteLine($"  {local.DefaultName} = {presenter.GetText(local, session.EvaluationOptions)}" + string.Concat(presenter
      .GetChildren(local, session.EvaluationOptions).Cast<IValueReference<ICorValue>>().Select(c => $", {c.DefaultName} = {presenter.GetText(c, session.EvaluationOptions)}")));
});
session.NextLine();
var stepped = WaitFor(TargetEventType.TargetStopped);
session.QueuedTasks.Invoke(() =>
{
  var top = ((ICallStack<ICorFrame>) stepped.Thread.CallStack).Frames[0];
  var line = container.Resolve<IEnumerable<IStackFramePropertiesProvider<ICorFrame>>>().First(p => p.IsApplicable(top))
    .GetFrameProperties(top, new FramePropertiesCalculationOptions(default)).SourceLocation!.Line;
  Console.WriteLine($"Stepped over to line {line}: {source[line - 1].Trim()}");
});
session.QueuedTasks.Invoke(() =>
{
  // With target invokes off, the calls in the expression are interpreted rather than run in the debuggee.
  const string expression = "Square(3) + counter.Count";
  var options = session.EvaluationOptions.CloneWith(o => o.AllowTargetInvoke = false);
  var value = container.Resolve<CorNRefactoryExpressionEvaluator>().Evaluate(stepped.Thread.CallStack.TopFrame, expression, options).Value;
  Console.WriteLine($"Evaluated {expression} = {CorPrimitives.Read(value.GetExactType().Type(), value.QIStrong<ICorDebugGenericValue>().GetValue())}");
});

session.Continue();
session.Exit();
WaitFor(TargetEventType.TargetExited);
Console.WriteLine("Debuggee ended");
lifetime.Terminate();

static string SourceDirectory([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
