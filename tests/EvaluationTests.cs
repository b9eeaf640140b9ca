using System;
using CorDebug.StandIn;
using JetBrains.Debugger.CorApi.ComInterop;
using Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.HeapView.Delegates;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Threads;
using Xunit;

namespace Tests
{
  public class EvaluationTests
  {
    // A session stopped at a line, the frame there set up by the driver first.
    private static (DebugSession, StandInProcess, IStackFrame) StopAt(string type, string method, int line,
      Action<StandInProcess, StandInFrame> setUp = null)
    {
      var debug = new DebugSession();
      var process = StandInRuntime.Find(debug.Launch().Id);
      process.Reach(process.MainThread, type, method, line);
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      setUp?.Invoke(process, process.MainThread.Top);
      debug.Session.Stop();
      var stopped = debug.WaitFor(TargetEventType.TargetStopped);
      return (debug, process, stopped.Thread.CallStack.TopFrame);
    }

    private static (DebugSession, StandInProcess, IStackFrame) StopInMain() => StopAt("Debuggee.Program", "Main", 79);

    // Stopped in Add(5) of a counter whose count is 7.
    private static (DebugSession, StandInProcess, IStackFrame) StopInAdd() => StopAt("Debuggee.Counter", "Add", 32, (process, frame) =>
    {
      var counter = process.NewObject("Debuggee.Counter");
      counter.SetField("myCount", process.Value(7));
      frame.SetArgument(0, process.Heap.Reference(counter));
      frame.SetArgument(1, process.Value(5));
    });

    private static object Evaluate(DebugSession debug, IStackFrame frame, string expression, Action<EvaluationOptions> change)
    {
      var session = debug.Session;
      var evaluator = session.Components.Resolve<CorNRefactoryExpressionEvaluator>();
      var value = session.QueuedTasks.Invoke(() => evaluator.Evaluate(frame, expression, session.EvaluationOptions.CloneWith(change)));
      return ((StandInGenericValue) CorValueUtil.GetRealObject<ICorDebugValue>(value.Value, session, true)).Primitive;
    }

    [Fact]
    public void J12_ExpressionOverArgumentFieldGetterAndCallsIsInterpretedWithInvokesOff()
    {
      var (debug, process, frame) = StopInAdd();
      using var _ = debug;
      var evals = 0;
      process.CallFunction = (_, _, _) => { evals++; return null; };
      Action<EvaluationOptions> noInvokes = o => o.AllowTargetInvoke = false;

      Assert.Equal(19, Evaluate(debug, frame, "value + myCount * 2", noInvokes));
      Assert.Equal(6, Evaluate(debug, frame, "this.Count - 1", noInvokes));
      Assert.Equal(true, Evaluate(debug, frame, "Program.Square(value) > 20", noInvokes));
      Assert.Equal(5, Evaluate(debug, frame, "Program.Echo(value)", noInvokes));
      Assert.Equal(8, Evaluate(debug, frame, "Math.Max(value, 8)", noInvokes));
      Assert.Equal(0, evals);
    }

    [Fact]
    public void CallThatStoresIsNotInterpretedWithInvokesOff()
    {
      var (debug, process, frame) = StopInAdd();
      using var _ = debug;
      Assert.Throws<InvalidOperationException>(() => Evaluate(debug, frame, "Add(1)", o => o.AllowTargetInvoke = false));
      Assert.Equal(7, Evaluate(debug, frame, "myCount", o => o.AllowTargetInvoke = false));
    }

    [Fact]
    public void RefusedEvalFallsBackToInterpreterOnlyWithTryInterpret()
    {
      var (debug, process, frame) = StopInAdd();
      using var _ = debug;
      process.EvalRefusal = unchecked((int) 0x80131313);

      Assert.Equal(7, Evaluate(debug, frame, "Count", o => o.TryInterpret = true));
      Assert.ThrowsAny<Exception>(() => Evaluate(debug, frame, "Count", o => o.TryInterpret = false));
    }

    private static StandInValue Target(ICorDebugValue value) => ((StandInReferenceValue) value).Target;

    [Fact]
    public void J13_NewValuesInDebuggeeReadBack()
    {
      var (debug, process, frame) = StopInMain();
      using var _ = debug;
      var session = debug.Session;
      var options = session.Options.EvaluationOptions;
      var text = session.QueuedTasks.Invoke(() => session.NewString(frame, options, frame.CreateEval(), "made"));
      Assert.Equal("made", ((StandInStringValue) Target(text)).String);

      var thread = frame.CallStack.Thread;
      var array = session.QueuedTasks.Invoke(() => session.NewArray(session, CorElementType.ELEMENT_TYPE_I4, null, 3, thread, frame.CreateEval(), options));
      Assert.Equal(3, ((StandInArrayValue) Target(array)).Length);
      var pointType = process.ResolveClass("Debuggee.Point", true).Type;
      var points = session.QueuedTasks.Invoke(() => session.NewParametrizedArray(session, pointType, 2, thread, frame.CreateEval(), options));
      Assert.Equal(pointType.Class, ((StandInArrayValue) Target(points)).ElementType.Class);

      var counterClass = process.ResolveClass("Debuggee.Counter");
      var counter = session.QueuedTasks.Invoke(() => session.NewObjectNoCtor(counterClass, CorThread.Create(process.MainThread)));
      Assert.Equal("Debuggee.Counter", session.GetTypeName(counter.GetExactType()));

      var address = process.Heap.Memory.Alloc(8);
      process.Heap.Memory.Write(address, BitConverter.GetBytes(3L << 32 | 5));
      var point = session.QueuedTasks.Invoke(() => session.CopyStructFromMemory((long) address, frame,
        new JetMetadataTypeLite(CorMetadataUtil.GetMetadataType(pointType, session)), options));
      var copied = (StandInGenericValue) CorValueUtil.GetRealObject<ICorDebugValue>(point, session, true);
      Assert.Equal((5, 3), ((int) ((StandInGenericValue) copied.Field("X")).Primitive, (int) ((StandInGenericValue) copied.Field("Y")).Primitive));

      var called = "";
      process.CallFunction = (function, _, _) => { called = function.Class.FullName + "." + function.Name; return null; };
      var limits = process.ResolveClass("Debuggee.Limits").Type;
      Assert.True(session.QueuedTasks.Invoke(() => limits.CallStaticConstructor(session, frame, options, frame.CreateEval(), session.Logger)));
      Assert.Equal("Debuggee.Limits..cctor", called);
    }

    [Fact]
    public void J27_ExitDuringEvaluationWarnsAndDisablesMethod()
    {
      var (debug, process, frame) = StopInMain();
      using var _ = debug;
      var session = debug.Session;
      NotificationEventArgs warning = null;
      session.TargetNotificationSent += (_, e) => warning = e;
      var square = process.FindFunction("Debuggee.Program", "Square");
      process.CallFunction = (_, _, _) =>
      {
        process.RealProcess.Kill();
        process.RealProcess.WaitForExit();
        throw new InvalidOperationException("the debuggee crashed");
      };
      var options = session.Options.EvaluationOptions;
      var call = new CorFunctionCall(session, square, [], [process.Value(5)], frame.CallStack.Thread, options, frame.CreateEval());
      Assert.ThrowsAny<Exception>(() => session.QueuedTasks.Invoke(() => session.RuntimeInvoke(frame, call, options)));

      Assert.Equal(NotificationType.Warning, warning.Type);
      Assert.Contains("Debuggee.Program.Square", warning.Message);
      var method = new DisabledMethod(square.Module.GetName(), (uint) square.Token);
      Assert.True(session.DisabledMethodsManager.IsDisabled(method));
      Assert.Throws<EvaluatorException>(() => session.RuntimeInvoke(frame, call, options));
    }

    [Fact]
    public void J23_DelegateTargetInfoComesFromHelperCallOnPinnedDelegate()
    {
      var (debug, process, frame) = StopInMain();
      using var _ = debug;
      var session = debug.Session;
      var square = process.NewObject("System.Func`2");
      var role = new CorDelegateObjectHeapValueRole(new CorHeapValueReference(process, square.Address));
      process.CallFunction = (function, _, args) => function.Name == "GetDelegateMethodInfo"
        ? process.Value(process.Heap.ObjectAt((ulong) (long) ((StandInGenericValue) args[0]).Primitive).Type.Class.FullName)
        : null;

      var info = session.QueuedTasks.Invoke(() => session.DebuggingHelper.GetDelegateMethodInfo(frame, role));
      Assert.Equal("System.Func`2", ((StandInStringValue) Target(info.Value)).String);

      session.DebugeeRuntime.Version = new Version(3, 1);
      Assert.Throws<InvalidOperationException>(() => session.DebuggingHelper.GetDelegateMethodInfo(frame, role));
    }
  }
}
