using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using CorDebug.StandIn;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.Render;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Frames;
using Xunit;

namespace Tests
{
  // Call stack, frame values and their presentation ("name: text") on a thread stopped in example/Debuggee.
  public class FrameTests
  {
    private static readonly EvaluationOptions Options = new();
    private static readonly string[] Source = File.ReadAllLines(DebuggeeSource());
    private static int Line(string text) => Array.FindIndex(Source, l => l.Contains(text)) + 1;

    private static string DebuggeeSource([CallerFilePath] string path = "") =>
      Path.Combine(Path.GetDirectoryName(path)!, "..", "example", "Debuggee", "Program.cs");

    private sealed record Stop(DebugSession Debug, IReadOnlyList<IStackFrame<ICorFrame>> Frames)
    {
      public ValuePresenter<ICorValue> Presenter => Debug.Session.Components.Resolve<ValuePresenter<ICorValue>>();
      private CorStackFrameValuesProvider Values => Debug.Session.Components.Resolve<CorStackFrameValuesProvider>();
      public List<IValueReference<ICorValue>> Locals(int frame = 0) => Values.GetLocals(Frames[frame]).Cast<IValueReference<ICorValue>>().ToList();
      public List<IValueReference<ICorValue>> Args(int frame = 0) => Values.GetArguments(Frames[frame]).Cast<IValueReference<ICorValue>>().ToList();
      public IValueReference<ICorValue> This(int frame = 0) => (IValueReference<ICorValue>) Values.GetThis(Frames[frame]);
      public IEnumerable<string> Show(IEnumerable<object> values) => values.Cast<IValueReference<ICorValue>>().Select(Show);
      public string Show(IValueReference<ICorValue> value) => $"{value.DefaultName}: {Presenter.GetText(value, Options)}";
      public IEnumerable<string> Children(IValueReference<ICorValue> value) => Show(Presenter.GetChildren(value, Options));
    }

    // Runs the debuggee, lets the driver set up its main thread (at the line in Main), pauses and checks the stop.
    private static void Stopped(Action<StandInProcess, StandInThread> setUp, Action<Stop> check, Action<CoreClrDebuggerSession> step = null)
    {
      using var debug = new DebugSession();
      var process = StandInRuntime.Find(debug.Launch().Id);
      process.Reach(process.MainThread, "Debuggee.Program", "Main", Line("var total = counter.Add"));
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      setUp(process, process.MainThread);
      debug.Session.Stop();
      var stop = debug.WaitFor(TargetEventType.TargetStopped);
      if (step != null)
      {
        step(debug.Session);
        stop = debug.WaitFor(TargetEventType.TargetStopped);
      }
      debug.Session.QueuedTasks.Invoke(() => check(new Stop(debug, ((ICallStack<ICorFrame>) stop.Thread.CallStack).Frames)));
    }

    // Main -> Frames.Outer(3) -> Frames.Inner<string>(3, "tag") on a Frames object (myNames: "a", null).
    private static void InFrames(StandInProcess process, StandInThread thread)
    {
      var frames = process.NewObject("Debuggee.Frames");
      frames.SetField("myFactor", process.Value(2));
      var outer = thread.Push("Debuggee.Frames", "Outer");
      var inner = thread.Push("Debuggee.Frames", "Inner", Line("var y = x * myFactor"));
      inner.TypeArguments = new[] { new StandInType(CorElementType.ELEMENT_TYPE_STRING) };
      foreach (var frame in new[] { outer, inner })
      {
        frame.SetArgument(0, frames);
        frame.SetArgument(1, process.Value(3));
      }
      inner.SetArgument(2, process.Value("tag"));
      ((StandInGenericValue) frames.Field("myNames")).SetValue(BitConverter.GetBytes(process.Heap.NewString("a").Address).Concat(new byte[8]).ToArray());
    }

    [Fact]
    public void J10_StackNamesEachMethodFileAndLineInOrder() => Stopped(InFrames, stop =>
    {
      var provider = stop.Debug.Session.Components.Resolve<CorStackFramePropertiesProvider>();
      Assert.Equal(new[]
      {
        $"Debuggee.Frames.Inner<string> Program.cs:{Line("var y = x * myFactor")}", $"Debuggee.Frames.Outer Program.cs:{Line("public int Outer")}",
        $"Debuggee.Program.Main Program.cs:{Line("var total = counter.Add")}",
      }, stop.Frames.Select(f => (StackFrameProperties) provider.GetFrameProperties(f, new FramePropertiesCalculationOptions(default)))
        .Select(p => $"{p.NamespaceName}.{p.Type.Split('.').Last()}.{p.Function} {Path.GetFileName(p.SourceLocation.FileName.OriginUrl)}:{p.SourceLocation.Line}"));
      var range = provider.GetFrameRange(stop.Frames[0], new FramePropertiesCalculationOptions(default)).Value;
      Assert.Equal((Line("public int Inner") + 1, Line("return y;") + 1), (range.StartLine, range.EndLine));
    });

    [Fact]
    public void GenericFrameShowsThisArgumentsAndTypeArguments() => Stopped(InFrames, stop =>
    {
      Assert.Equal("System.String", stop.Frames[0].ToInternal().PhysicalAdapter.MethodGenericArguments.Single().MetadataType.FullName);
      Assert.Equal("this: {Debuggee.Frames}", stop.Show(stop.This()));
      Assert.Equal(new[] { "myFactor: 2", "myNames: {Debuggee.Names2}" }, stop.Children(stop.This()));
      var names = stop.Presenter.GetChildren(stop.This(), Options).Cast<IValueReference<ICorValue>>().Last();
      Assert.Equal(new[] { "myElement0: \"a\"", "[0]: \"a\"", "[1]: null" }, stop.Children(names));
      Assert.Equal(new[] { "x: 3", "tag: \"tag\"" }, stop.Show(stop.Args()));
      Assert.Equal("System.String", stop.Args()[1].DeclaredType.FullName);
    });

    [Fact]
    public void J11_LocalsAndArgumentsReadWithNamesAndValuesAndWritten() => Stopped((process, thread) =>
    {
      var counter = process.NewObject("Debuggee.Counter");
      counter.SetField("myCount", process.Value(5));
      counter.SetField("Name", process.Value("counter"));
      var args = process.NewArray(new StandInType(CorElementType.ELEMENT_TYPE_STRING), 2);
      ((StandInReferenceValue) args.Element(1)).SetValue(process.Heap.NewString("b").Address);
      thread.Top.SetLocal(0, counter);
      ((StandInGenericValue) ((StandInStructValue) thread.Top.Locals[1]).Field("Y")).SetValue(BitConverter.GetBytes(4));
      thread.Top.SetArgument(0, args);
    }, stop =>
    {
      var locals = stop.Locals();
      Assert.Equal(new[] { "counter: {Debuggee.Counter}", "point: {Debuggee.Point}", "buffer: {Debuggee.Buffer4}", "square: null", "total: 0",
        "task: null", "sum: 0" }, stop.Show(locals));
      Assert.Equal(new[] { "myCount: 5", "Name: \"counter\"" }, stop.Children(locals[0]));
      Assert.Equal(new[] { "X: 0", "Y: 4" }, stop.Children(locals[1]));
      Assert.Equal(new[] { "args: {System.String[2]}" }, stop.Show(stop.Args()));
      Assert.Equal(new[] { "[0]: null", "[1]: \"b\"" }, stop.Children(stop.Args()[0]));

      locals[4].SetValue(stop.Debug.Session.Components.Resolve<CorValueFactory>().CreatePrimitive(stop.Frames[0], 42), Options);
      Assert.Equal("total: 42", stop.Show(stop.Locals()[4]));
      Assert.Equal(42, ((StandInGenericValue) StandInRuntime.Find(stop.Debug.Child.Id).MainThread.Top.Locals[4]).Primitive);
    });

    [Fact]
    public void FrameWithoutPdbGivesIndexNames()
    {
      StandInFunction function = null;
      Stopped((process, thread) => thread.Push(function = process.ResolveClass("System.String").Methods.First(m => m.LocalTypes.Count > 1)),
        stop => Assert.Equal(function.LocalTypes.Select((_, i) => $"V_{i}"), stop.Locals().Select(l => l.DefaultName)));
    }

    [Fact]
    public void J17_InlineArrayElementsReadInOrder() =>
      Stopped((_, thread) => ((StandInGenericValue) thread.Top.Locals[2]).SetValue(new[] { 1, 7, 0, 9 }.SelectMany(BitConverter.GetBytes).ToArray()),
        stop => Assert.Equal(new[] { "myElement0: 1", "[0]: 1", "[1]: 7", "[2]: 0", "[3]: 9" }, stop.Children(stop.Locals()[2])));

    [Fact]
    public void J25_ReturnedValueLocationIsTheCallingLine() => Stopped(
      (process, thread) => thread.Push("Debuggee.Counter", "Add", Line("return myCount;")).ReturnValue = process.Value(12), stop =>
      {
        var returned = (IValueReference<ICorValue>) stop.Debug.Session.ReturnValueManager.ReturnValues.Single();
        Assert.Equal("Add returned: 12", stop.Show(returned));
        var location = stop.Debug.Session.Components.Resolve<CorValueLocations>().GetValueLocation(new Value<ICorValue>(returned), stop.Debug.Session.Lifetime);
        Assert.Equal(("Debuggee.Counter.Add", Line("var total = counter.Add")), (location.MethodName, location.Line));
      }, session => session.StepOut());
  }
}
