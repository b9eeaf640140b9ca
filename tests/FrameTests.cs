/*
 * Stopped launches a session, runs to a method, can step on by lines or step out, and passes a
 * Stop record to a check on the queued task thread. With checkNext it steps one more line and
 * checks again, which lets a test write a value in one check and see it in the next. Stop resolves
 * the value presenter and the frame values provider from the session's components and formats each
 * value as "name: text" with one shared default options object. Frame indexes count from the top,
 * where 0 is the stopped method and the last one is Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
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
using static Tests.DebugSession;

namespace Tests
{
  // Call stack, frame values and their presentation ("name: text") on example/Debuggee's main thread where it stops.
  public class FrameTests
  {
    /// <summary>
    /// Shared by every presenter call in Stop, so a value's text depends only on the value.
    /// </summary>
    private static readonly EvaluationOptions Options = new();

    /// <summary>
    /// Frames is fixed when the record is made, while the presenter and values provider are
    /// resolved again on each use.
    /// </summary>
    private sealed record Stop(DebugSession Debug, IReadOnlyList<IStackFrame<ICorFrame>> Frames)
    {
      public ValuePresenter<ICorValue> Presenter => Debug.Session.Components.Resolve<ValuePresenter<ICorValue>>();
      private CorStackFrameValuesProvider Values => Debug.Session.Components.Resolve<CorStackFrameValuesProvider>();
      /// <summary>
      /// The frame index defaults to 0, the top. The cast assumes that each value the provider
      /// returns is an IValueReference&lt;ICorValue&gt;.
      /// </summary>
      public List<IValueReference<ICorValue>> Locals(int frame = 0) => Values.GetLocals(Frames[frame]).Cast<IValueReference<ICorValue>>().ToList();
      public List<IValueReference<ICorValue>> Args(int frame = 0) => Values.GetArguments(Frames[frame]).Cast<IValueReference<ICorValue>>().ToList();
      public IValueReference<ICorValue> This(int frame = 0) => (IValueReference<ICorValue>) Values.GetThis(Frames[frame]);
      public IEnumerable<string> Show(IEnumerable<object> values) => values.Cast<IValueReference<ICorValue>>().Select(Show);
      public string Show(IValueReference<ICorValue> value) => $"{value.DefaultName}: {Presenter.GetText(value, Options)}";
      /// <summary>
      /// Presents each child the presenter gives for the value, in the presenter's order, through
      /// Show.
      /// </summary>
      public IEnumerable<string> Children(IValueReference<ICorValue> value) => Show(Presenter.GetChildren(value, Options));
    }

    // Runs the debuggee into the method (and on by the steps), then checks the stop on the session's main thread (and, with
    // checkNext, the stop of one more step over).
    private static void Stopped(string type, string method, Action<Stop> check, int nextLines = 0, bool stepOut = false,
      string module = "Debuggee.dll", Action<Stop> checkNext = null)
    {
      using var debug = new DebugSession();
      debug.Launch();
      var stop = debug.RunTo(type, method, module);
      for (var i = 0; i < nextLines; i++)
      {
        debug.Session.NextLine();
        // Each step waits for its TargetStopped, so stop is always the latest stop.
        stop = debug.WaitFor(TargetEventType.TargetStopped);
      }
      // Stepping out comes after any line steps, so a test can combine both.
      if (stepOut)
      {
        debug.Session.StepOut();
        stop = debug.WaitFor(TargetEventType.TargetStopped);
      }
      // The check runs inside a queued task, where frames and values are read.
      debug.Session.QueuedTasks.Invoke(() => check(new Stop(debug, debug.Frames(stop))));
      if (checkNext == null)
        return;
      // This extra step happens only after the first check has finished, so a value written by
      // check is seen after one more line runs.
      debug.Session.NextLine();
      stop = debug.WaitFor(TargetEventType.TargetStopped);
      debug.Session.QueuedTasks.Invoke(() => checkNext(new Stop(debug, debug.Frames(stop))));
    }

    [Fact]
    public void J10_StackNamesEachMethodFileAndLineInOrder() => Stopped("Debuggee.Frames", "Inner", stop =>
    {
      var provider = stop.Debug.Session.Components.Resolve<CorStackFramePropertiesProvider>();
      // Expected frames from the top: Inner<string> at the line of "var y = x * myFactor", then
      // Outer, then Main, each formatted as namespace.type.function file:line.
      Assert.Equal(new[]
      {
        $"Debuggee.Frames.Inner<string> Program.cs:{Line("var y = x * myFactor")}", $"Debuggee.Frames.Outer Program.cs:{Line("public int Outer")}",
        $"Debuggee.Program.Main Program.cs:{Line("total += new Frames().Outer(3)")}",
      }, stop.Frames.Select(f => (StackFrameProperties) provider.GetFrameProperties(f, new FramePropertiesCalculationOptions(default)))
        .Select(p => $"{p.NamespaceName}.{p.Type.Split('.').Last()}.{p.Function} {Path.GetFileName(p.SourceLocation?.FileName.OriginUrl)}:{p.SourceLocation?.Line}"));
      // what the call stack shows of the frame beside its location
      var inner = (StackFrameProperties) provider.GetFrameProperties(stop.Frames[0], new FramePropertiesCalculationOptions(default));
      var token = stop.Debug.Module().Metadata.MetadataAssembly.GetTypeInfoFromQualifiedName("Debuggee.Frames").GetMethods().Single(m => m.Name == "Inner").Token.Value;
      // The frame's token must equal Inner's method token read from the module metadata. The frame
      // is a user IL frame that is not hidden.
      Assert.Equal(("Debuggee.dll", "Managed", StackFrameOrigin.User, StackFrameKind.IL, false, token),
        (Path.GetFileName(inner.ModuleName), inner.Module, inner.Origin, inner.Kind, inner.IsHidden, inner.Token));
      var range = provider.GetFrameRange(stop.Frames[0], new FramePropertiesCalculationOptions(default)).Value;
      // The expected range starts one line below "public int Inner" and ends one line below
      // "return y;".
      Assert.Equal((Line("public int Inner") + 1, Line("return y;") + 1), (range.StartLine, range.EndLine));
    }, nextLines: 1);

    [Fact]
    public void GenericFrameShowsThisArgumentsAndTypeArguments() => Stopped("Debuggee.Frames", "Inner", stop =>
    {
      // Inner's single method type argument is string, which matches Inner<string> in the stack.
      Assert.Equal("System.String", stop.Frames[0].ToInternal().PhysicalAdapter.MethodGenericArguments.Single().MetadataType.FullName);
      Assert.Equal("this: {Debuggee.Frames}", stop.Show(stop.This()));
      Assert.Equal(new[] { "myFactor: 2", "myNames: {Debuggee.Names2}" }, stop.Children(stop.This()));
      // The last child of this is myNames, whose own children are shown next.
      var names = stop.Presenter.GetChildren(stop.This(), Options).Cast<IValueReference<ICorValue>>().Last();
      // An inline array shows its raw field myElement0 followed by indexed elements, here [0] "a"
      // and [1] null.
      Assert.Equal(new[] { "myElement0: \"a\"", "[0]: \"a\"", "[1]: null" }, stop.Children(names));
      Assert.Equal(new[] { "x: 3", "tag: \"tag\"" }, stop.Show(stop.Args()));
      // The declared type of the second argument, tag, is System.String.
      Assert.Equal("System.String", stop.Args()[1].DeclaredType.FullName);
    });

    // At Inner's "return y;": Main's locals and arguments as they stand; Inner's y written holds on the next line.
    [Fact]
    public void J11_LocalsAndArgumentsReadWithNamesAndValuesAndWritten() => Stopped("Debuggee.Frames", "Inner", stop =>
    {
      // Main is the bottom frame, at index Count - 1.
      var main = stop.Frames.Count - 1;
      var locals = stop.Locals(main);
      Assert.Equal(new[] { "counter", "point", "buffer", "square", "total", "task", "sum" }, locals.Select(l => l.DefaultName));
      // Indexes 4 and 6 in the list above are total and sum.
      Assert.Equal(new[] { "total: 50", "sum: 3" }, stop.Show(new[] { locals[4], locals[6] }));
      Assert.Equal(new[] { "myCount: 9", "Name: \"counter\"" }, stop.Children(locals[0]));
      Assert.Equal(new[] { "X: 3", "Y: 4" }, stop.Children(locals[1]));
      Assert.Equal(new[] { "args: {System.String[2]}" }, stop.Show(stop.Args(main)));
      // The first element of Main's args array is "120000".
      Assert.Equal("[0]: \"120000\"", stop.Children(stop.Args(main)[0]).First());

      Assert.Equal(new[] { "y: 6", "label: \"\"" }, stop.Show(stop.Locals()));
      // The new value is a primitive made for frame 0. Its effect is checked by checkNext after
      // one more line.
      stop.Locals()[0].SetValue(stop.Debug.Session.Components.Resolve<CorValueFactory>().CreatePrimitive(stop.Frames[0], 42), Options);
    }, nextLines: 3, checkNext: stop => Assert.Equal(new[] { "y: 42", "label: \"\"" }, stop.Show(stop.Locals())));

    // string.Concat(str0, str1), called by Program.Throw: CoreLib has no PDB, so no line and no local names.
    [Fact]
    public void FrameWithoutPdbGivesIndexNames() => Stopped("System.String", "Concat", stop =>
    {
      Assert.Equal(new[] { ("string.Concat", 0), ("Program.Throw", Line("throw new InvalidOperationException")) },
        stop.Frames.Take(2).Select(stop.Debug.Location));
      // Argument names still come from the metadata even without a PDB.
      Assert.Equal(new[] { "str0", "str1" }, stop.Args().Select(a => a.DefaultName));
      var locals = stop.Locals();
      Assert.NotEmpty(locals);
      // Locals are named by index: V_0, V_1, and so on.
      Assert.Equal(locals.Select((_, i) => $"V_{i}"), locals.Select(l => l.DefaultName));
    }, module: "System.Private.CoreLib.dll");

    // Main's buffer (frame 1 under Square) after buffer[1] = 7.
    [Fact]
    public void J17_InlineArrayElementsReadInOrder() => Stopped("Debuggee.Program", "Square",
      stop => Assert.Equal(new[] { "myElement0: 0", "[0]: 0", "[1]: 7", "[2]: 0", "[3]: 0" }, stop.Children(stop.Locals(1)[2])));

    [Fact]
    // Echo is called in the middle of its statement, after counter.Add.
    public void J25_ReturnedValueLocationIsTheCallingLine() => Stopped("Debuggee.Program", "Echo", stop =>
    {
      // After stepping out of Echo, the session holds exactly one returned value.
      var returned = (IValueReference<ICorValue>) stop.Debug.Session.ReturnValueManager.ReturnValues.Single();
      Assert.Equal("Echo returned: 4", stop.Show(returned));
      var location = stop.Debug.Session.Components.Resolve<CorValueLocations>().GetValueLocation(new Value<ICorValue>(returned), stop.Debug.Session.Lifetime);
      // The location names Echo as the method but gives the line of the calling statement in Main.
      Assert.Equal(("Debuggee.Program.Echo", Line("var total = counter.Add")), (location.MethodName, location.Line));
    }, stepOut: true);
  }
}
