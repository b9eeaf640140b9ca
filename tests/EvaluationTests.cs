/*
 * Tests the expression evaluator and the session's value-creation helpers against a launched
 * debuggee, mostly stopped in Main. StopInMain runs to Echo and steps out, which gives Main's top
 * frame. Evaluate resolves the evaluator from the session's components, applies one option change
 * through CloneWith, and evaluates on the session's queued task thread. It then turns the result
 * into a plain string or primitive through Read. The cases compare interpreted evaluation with
 * func-eval, create strings, arrays and objects in the debuggee, check that a process exit during
 * evaluation disables the method, and read a delegate's target through the debugging helper.
 */
using System;
using System.Linq;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Evaluation;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.HeapView.Delegates;
using Mono.Debugging.Win32.Values;
using Xunit;

namespace Tests
{
  public class EvaluationTests
  {
    // Stopped in Main after counter.Add(Square(3)), with point (3, 4): stepped out of Echo(point.Y).
    private static IStackFrame<ICorFrame> StopInMain(DebugSession debug)
    {
      debug.Launch();
      debug.RunTo("Debuggee.Program", "Echo");
      debug.Session.StepOut();
      var stop = debug.WaitFor(TargetEventType.TargetStopped);
      // After stepping out of Echo the top frame, index 0, is Main. It is fetched inside a queued
      // task and returned for later evaluations on the same session.
      return debug.Session.QueuedTasks.Invoke(() => debug.Frames(stop)[0]);
    }

    private static object Read(DebugSession debug, ICorDebugValue value)
    {
      // The value is resolved through GetRealObject before the checks, so the string and primitive
      // queries below act on the object that call returns rather than on the value as given.
      value = CorValueUtil.GetRealObject<ICorDebugValue>(value, debug.Session, true);
      // A value that answers to ICorDebugStringValue is read as a string. Anything else is taken
      // as ICorDebugGenericValue through QIStrong, so Read handles only strings and primitives.
      return value.QI<ICorDebugStringValue>() is { } text
        ? new CorStringValueRole(text, null).GetString()
        : new CorPrimitiveValueRole(value.QIStrong<ICorDebugGenericValue>()).GetPrimitive();
    }

    private static object Evaluate(DebugSession debug, IStackFrame frame, string expression, Action<EvaluationOptions> change)
    {
      var session = debug.Session;
      var evaluator = session.Components.Resolve<CorNRefactoryExpressionEvaluator>();
      // The evaluation and the Read of its Value run inside one queued task. The option change
      // goes through CloneWith, so each test states only the option it needs.
      return session.QueuedTasks.Invoke(() => Read(debug, evaluator.Evaluate(frame, expression, session.EvaluationOptions.CloneWith(change)).Value));
    }

    /// <summary>
    /// Used where a result must come from the interpreter rather than from running code in the
    /// debuggee.
    /// </summary>
    private static readonly Action<EvaluationOptions> NoInvokes = o => o.AllowTargetInvoke = false;

    // With invokes off a call runs only if interpreted: a func-eval would be refused.
    [Fact]
    public void J12_ExpressionOverLocalsFieldGetterAndCallsIsInterpretedWithInvokesOff()
    {
      using var debug = new DebugSession();
      var frame = StopInMain(debug);

      // the getter runs in the debuggee, then the local is read from the frame as it is after that run
      Assert.Equal(12, Evaluate(debug, frame, "counter.Count + point.X", _ => { }));
      // counter.Add(Square(3)) left myCount at 9, and point is (3, 4), so 4 * 2 + 9 = 17. Reading
      // a field and multiplying need no call.
      Assert.Equal(17, Evaluate(debug, frame, "point.Y * 2 + counter.myCount", NoInvokes));
      // Count gives 9 here without a func-eval, so 9 - 1 = 8.
      Assert.Equal(8, Evaluate(debug, frame, "counter.Count - 1", NoInvokes));
      // Square(3) is 9, and 9 > 8 gives true.
      Assert.Equal(true, Evaluate(debug, frame, "Square(point.X) > 8", NoInvokes));
      Assert.Equal(4, Evaluate(debug, frame, "Echo(point.Y)", NoInvokes));
      Assert.Equal(8, Evaluate(debug, frame, "Math.Max(point.X, 8)", NoInvokes));
      // a string's members as any object's; a string literal is made in the debuggee
      Assert.Equal(7, Evaluate(debug, frame, "counter.Name.Length", _ => { }));
      Assert.Equal("COUNTER", Evaluate(debug, frame, "counter.Name.ToUpper()", _ => { }));
      // The literal "eval" must exist as a debuggee string before Echo can be given it.
      Assert.Equal("eval", Evaluate(debug, frame, "Echo(\"eval\")", _ => { }));
    }

    [Fact]
    public void CallThatStoresIsNotInterpretedWithInvokesOff()
    {
      using var debug = new DebugSession();
      var frame = StopInMain(debug);
      // Add writes to the counter, so with invokes off it is neither interpreted nor run, and the
      // evaluator throws.
      Assert.Throws<InvalidOperationException>(() => Evaluate(debug, frame, "counter.Add(1)", NoInvokes));
      // Count is still 9, so the refused call left the counter unchanged.
      Assert.Equal(9, Evaluate(debug, frame, "counter.Count", NoInvokes));
    }

    // Paused inside Thread.Sleep, the runtime refuses func-eval on the thread (0x80131C26).
    [Fact]
    public void RefusedEvalFallsBackToInterpreterOnlyWithTryInterpret()
    {
      using var debug = new DebugSession();
      debug.Launch();
      var stop = debug.Pause();
      // The loop pauses again and again until the top frame is in a method whose name contains
      // Sleep. Each miss continues the process first, so the test relies on the debuggee spending
      // time in a sleep.
      while (!debug.Top(stop).Method.Contains("Sleep"))
      {
        debug.Session.Continue();
        stop = debug.Pause();
      }
      // Main is picked by its location name rather than by index, because the frames above it lie
      // inside the sleep call.
      var main = debug.Session.QueuedTasks.Invoke(() => debug.Frames(stop).First(f => debug.Location(f).Method == "Program.Main"));

      // With TryInterpret the refused func-eval falls back to the interpreter, and Square(2) gives
      // 4.
      Assert.Equal(4, Evaluate(debug, main, "Square(2)", o => o.TryInterpret = true));
      // Without TryInterpret the refusal surfaces as an EvaluatorException whose message carries
      // the runtime's HRESULT.
      Assert.Contains("0x80131C26", Assert.Throws<EvaluatorException>(() => Evaluate(debug, main, "Square(2)", o => o.TryInterpret = false)).Message);
    }

    [Fact]
    public void J13_NewValuesInDebuggeeReadBack()
    {
      using var debug = new DebugSession();
      var frame = StopInMain(debug);
      var session = debug.Session;
      var options = session.EvaluationOptions;
      var evaluator = session.Components.Resolve<CorNRefactoryExpressionEvaluator>();
      // Gives the name of the exact type of the object that GetRealObject resolves, as the session
      // formats it.
      string TypeName(ICorDebugValue value) => session.GetTypeName(CorValueUtil.GetRealObject<ICorDebugValue>(value, session, false).GetExactType());
      session.QueuedTasks.Invoke(() =>
      {
        // Main's locals are read first: an evaluation continues the process, which ends them.
        var point = evaluator.Evaluate(frame, "point", options).Value;
        // The stack address and exact type are kept as plain values for the struct copy made
        // further down.
        var (pointAddress, pointType) = ((long) point.GetAddress(), point.GetExactType());
        var counter = CorValueUtil.GetRealObject<ICorDebugObjectValue>(evaluator.Evaluate(frame, "counter", options).Value, session, false);
        // GetClass returns an HRESULT, and 0 (S_OK) means counterClass was filled in.
        Assert.Equal(0, counter.GetClass(out var counterClass));
        var thread = frame.CallStack.Thread;

        Assert.Equal("made", Read(debug, session.NewString(frame, options, frame.CreateEval(), "made")));
        // An empty text still yields a string value, which reads back as "".
        Assert.Equal("", Read(debug, session.NewString(frame, options, frame.CreateEval(), "")));
        // An Int32 array of length 3 is made, and only its type name is checked.
        Assert.Equal("System.Int32[]", TypeName(session.NewArray(session, CorElementType.ELEMENT_TYPE_I4, null, 3, thread, frame.CreateEval(), options)));
        // (With Point as element type the runtime's eval ends in an ArgumentOutOfRangeException of the debuggee.)
        var counterType = counterClass.GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, []);
        Assert.Equal("Debuggee.Counter[]", TypeName(session.NewParametrizedArray(session, counterType, 2, thread, frame.CreateEval(), options)));
        // NewObjectNoCtor needs the session's own thread object, which is looked up by the id of
        // the frame's thread.
        Assert.Equal("Debuggee.Counter", TypeName(session.NewObjectNoCtor(counterClass, session.ThreadsManager.GetThreadById(thread.Id).Thread)));

        // A copy of Main's point, read from its stack slot.
        var pointClass = (IMetadataClassType) CorMetadataUtil.GetMetadataType(pointType, session);
        var copy = CorValueUtil.GetRealObject<ICorDebugObjectValue>(session.CopyStructFromMemory(pointAddress, frame,
          new JetMetadataTypeLite(pointClass), options), session, true);
        // Fields are read in metadata order. A failing, negative HRESULT gives null instead of
        // throwing, so the expected 3 and 4 show that both of the copy's fields match point (3,
        // 4).
        Assert.Equal([3, 4], pointClass.Type.GetFields().Select(f =>
          copy.GetFieldValue(pointType.GetClass(), f.Token.Value, out var v) < 0 ? null : Read(debug, v)));

        var module = debug.Module();
        // Limits is found by resolving its qualified name to a metadata token in the debuggee
        // module and turning that into a class.
        module.Module.GetClassFromToken(module.Metadata.MetadataAssembly.GetTypeInfoFromQualifiedName("Debuggee.Limits").Token.Value, out var limitsClass);
        var limits = limitsClass.GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, []);
        // CallStaticConstructor reports success by returning true.
        Assert.True(limits.CallStaticConstructor(session, frame, options, frame.CreateEval(), session.Logger));
      });
    }

    [Fact]
    public void J27_ExitDuringEvaluationWarnsAndDisablesMethod()
    {
      using var debug = new DebugSession();
      var frame = StopInMain(debug);
      var session = debug.Session;
      NotificationEventArgs warning = null;
      // The last notification the session sends is kept, so it can be checked after the crash.
      session.TargetNotificationSent += (_, e) => warning = e;
      var module = debug.Module();
      // A disabled method is keyed by its module name, read inside a queued task, and by Crash's
      // metadata token.
      var crash = new DisabledMethod(session.QueuedTasks.Invoke(() => module.Module.GetName()),
        module.Metadata.MetadataAssembly.GetTypeInfoFromQualifiedName("Debuggee.Program").GetMethods().Single(m => m.Name == "Crash").Token.Value);

      // Crash() ends the debuggee during the evaluation. Any exception type is accepted here.
      Assert.ThrowsAny<Exception>(() => Evaluate(debug, frame, "Crash()", _ => { }));
      // The process must have exited within the timeout before the warning and the disabled state
      // are checked.
      Assert.True(debug.Child.WaitForExit(DebugSession.Timeout));
      Assert.Equal(NotificationType.Warning, warning.Type);
      Assert.Contains("Crash", warning.Message);
      Assert.True(session.DisabledMethodsManager.IsDisabled(crash));
    }

    [Fact]
    public void J23_DelegateTargetInfoComesFromHelperCallOnPinnedDelegate()
    {
      using var debug = new DebugSession();
      var frame = StopInMain(debug);
      var session = debug.Session;
      var evaluator = session.Components.Resolve<CorNRefactoryExpressionEvaluator>();
      // Main's square as the heap view finds it.
      var square = session.QueuedTasks.Invoke(() =>
      {
        // The reference value of square gives the address of the delegate object it points to.
        var address = evaluator.Evaluate(frame, "square", session.EvaluationOptions).Value.QIStrong<ICorDebugReferenceValue>().GetValue();
        // Every Func`2 instance on the heap is listed and narrowed to the one at that address.
        // Single fails unless exactly one matches.
        return new CorDelegateObjectHeapValueRole(session.HeapView.GetReferencesForInstancesAndDescendantsOf("System.Func`2", session.EvaluationOptions, default)
          .OfType<CorHeapValueReference>().Single(r => r.ExactValueAddress == address));
      });

      // The debuggee holds no helper: the first call loads the debugger's own, the second finds it loaded.
      for (var i = 0; i < 2; i++)
        Assert.Equal("Debuggee.Program.Square", session.QueuedTasks.Invoke(() => Read(debug, session.DebuggingHelper.GetDelegateMethodInfo(frame, square).Value)));

      // With the session's recorded runtime version set to 3.1, the same helper call throws
      // InvalidOperationException.
      session.DebugeeRuntime.Version = new Version(3, 1);
      Assert.Throws<InvalidOperationException>(() => { session.DebuggingHelper.GetDelegateMethodInfo(frame, square); });
    }
  }
}
