/*
 * Integration tests that drive a debuggee through a DebugSession and check where stepping, smart
 * step-into and set-next-statement leave it. Step runs one stepping action, waits for the
 * TargetStopped event and pairs it with the function and line of the top frame. BackInMain and
 * OverAwait bring the debuggee to fixed starting points that several tests share. Calls made
 * directly on raw ICorDebug objects are wrapped in Session.QueuedTasks.Invoke.
 */
using System;
using System.Linq;
using Autofac;
using Debugger.Common.ManagedSymbols;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Xunit;
using static Tests.DebugSession;

namespace Tests
{
  public class SteppingTests
  {
    /// <summary>
    /// Lines are found from a fragment of their source text instead of being hard-coded numbers.
    /// </summary>
    private static readonly int SquareLine = Line("int Square("), TotalLine = Line("var total ="),
      AwaitLine = Line("await Task.Delay(10);");

    /// <summary>
    /// Returns the stop event together with its location, so callers can check the stopping thread
    /// as well as the line.
    /// </summary>
    private static (TargetEventArgs Stop, (string, int) Where) Step(DebugSession debug, Action step)
    {
      step();
      var stop = debug.WaitFor(TargetEventType.TargetStopped);
      return (stop, debug.Top(stop));
    }

    /// <summary>
    /// Maps a session thread id to the raw ICorDebugThread, so a stepper or frame can be used on it
    /// directly.
    /// </summary>
    private static ICorDebugThread Thread(DebugSession debug, long id) => debug.Session.ThreadsManager.GetThreadById(id).Thread.CorDebugThread;

    // Main stopped mid-line at `var total = ...`, back from Square.
    private static DebugSession BackInMain()
    {
      var debug = new DebugSession();
      debug.Launch();
      debug.RunTo("Debuggee.Program", "Square");
      // Stepping out of Square returns to Main in the middle of the line that assigns total, not
      // past it.
      Assert.Equal(("Program.Main", TotalLine), Step(debug, debug.Session.StepOut).Where);
      return debug;
    }

    // Steps over ComputeAsync's await: the next line runs on a pool thread while Main waits.
    private static TargetEventArgs OverAwait(DebugSession debug)
    {
      debug.RunTo("Debuggee.Program+<ComputeAsync>d__2", "MoveNext");
      // From the entry of MoveNext, three NextLine steps land on AwaitLine - 2, AwaitLine - 1 and
      // AwaitLine in turn; for example 38, 39 and 40 if AwaitLine were 40.
      for (var line = AwaitLine - 2; line <= AwaitLine; line++)
        Assert.Equal(("Program.ComputeAsync", line), Step(debug, debug.Session.NextLine).Where);
      var resumed = Step(debug, debug.Session.NextLine);
      Assert.Equal(("Program.ComputeAsync", AwaitLine + 1), resumed.Where);
      // Debug.Child.Id is the thread Main runs on, so the continuation after the await runs on
      // another thread.
      Assert.NotEqual(debug.Child.Id, resumed.Stop.Thread.Id);
      return resumed.Stop;
    }

    [Fact]
    public void J06_StepIntoOutAndOverMoveToExpectedLines()
    {
      using var debug = BackInMain();
      var session = debug.Session;
      (string, int) Do(Action step) => Step(debug, step).Where;
      // Stepping in from the total line lands in Add, on the line after its signature.
      Assert.Equal(("Counter.Add", Line("int Add(") + 1), Do(session.StepLine));
      Assert.Equal(("Program.Main", TotalLine), Do(session.StepOut));
      Assert.Equal(("Program.Main", TotalLine + 1), Do(session.NextLine));
      // through the delegate's Invoke, which has no source
      Assert.Equal(("Program.Square", SquareLine), Do(session.StepInstruction));
      Assert.Equal(("Program.Main", TotalLine + 1), Do(session.StepOut));
      Assert.Equal(("Program.Main", TotalLine + 2), Do(session.NextInstruction));
    }

    [Fact]
    public void SingleThreadSteppingIgnoresStepCompleteOfAnotherThread()
    {
      // With the single-thread stepper enabled, a step completing on another thread must not end
      // the current step.
      using var debug = new DebugSession(o => o.EnableSingleThreadStepper = true);
      var main = debug.Launch().Id;
      var resumed = OverAwait(debug);
      // Main, waiting for the task, steps out on its own
      var stepper = debug.Session.QueuedTasks.Invoke(() => Thread(debug, main).CreateStepper());
      // A result of 0 from StepOut_ means the raw stepper on Main's thread was started.
      Assert.Equal(0, debug.Session.QueuedTasks.Invoke(stepper.StepOut_));
      var (stop, where) = Step(debug, debug.Session.NextLine);
      // The stop comes from the pool thread's NextLine, not from Main's stepper.
      Assert.Equal((resumed.Thread.Id, ("Program.ComputeAsync", AwaitLine + 2)), (stop.Thread.Id, where));
      // that step ends once the task is done: it is let go
      var stops = 0;
      // Only TargetStopped events are counted, so a stop caused by Main's stepper completing would
      // show up here before Outer is reached.
      debug.Session.TargetEvent += (_, e) => stops += e.Type == TargetEventType.TargetStopped ? 1 : 0;
      debug.RunTo("Debuggee.Frames", "Outer");
      Assert.Equal(0, stops);
    }

    [Fact]
    public void J07_StepOverAwaitStaysInStateMachineAndStepOutReachesWaiter()
    {
      using var debug = new DebugSession();
      debug.Launch();
      OverAwait(debug);
      // out of it to where Main's wait for the task ends
      var (back, waiter) = Step(debug, debug.Session.StepOut);
      Assert.Equal((debug.Child.Id, ("Program.Main", Line("total += task.Result;"))), (back.Thread.Id, waiter));
    }

    [Fact]
    public void J08_SmartStepIntoListsLineCallsAndEntersChosenOne()
    {
      using var debug = BackInMain();
      var info = debug.Session.QueuedTasks.Invoke(() => debug.Session.Components.Resolve<CorSmartStepIntoProvider>().GetSmartStepIntoInfo(debug.Child.Id));
      // The calls on the total line are listed in the order they run.
      Assert.Equal(new[] { "Square", "Add", "Echo" }, info.Elements.Select(e => e.MethodName));
      // Add, on the way, is stepped out of
      info.TargetIndex = 2;
      Assert.Equal(("Program.Echo<int>", Line("T Echo<T>(")), Step(debug, () => debug.Session.SmartStepLine(info)).Where);
    }

    [Fact]
    public void J09_SetNextStatementMovesToLineOrOffset()
    {
      using var debug = BackInMain();
      var (session, main, source) = (debug.Session, debug.Child.Id, new VirtualPathSymbolManager(DebuggeeSource()));
      Assert.True(session.CanSetNextStatement);
      void At(int line) =>
        Assert.Equal(("Program.Main", line), debug.Top(new TargetEventArgs(TargetEventType.TargetStopped) { Thread = session.ThreadsManager.GetThreadById(main) }));
      session.SetNextStatement(main, source, TotalLine + 2, 0);
      At(TotalLine + 2);
      // Saves the IL offset at TotalLine + 2, so the jump back to it can be made by offset alone.
      var offset = session.QueuedTasks.Invoke(() => (int) Thread(debug, main).GetActiveFrame().QI<ICorDebugILFrame>().GetIPAndMappingResult().IP);
      session.SetNextStatement(main, source, TotalLine, 0);
      At(TotalLine);
      // When it succeeds, SetNextStatement by offset returns the offset it moved to.
      Assert.Equal(offset, session.SetNextStatement(main, offset));
      At(TotalLine + 2);
      // no code on the line; no such thread
      Assert.Throws<ArgumentException>(() => session.SetNextStatement(main, source, Line("// args: how long"), 0));
      // Id 1 is expected not to match any thread.
      Assert.Throws<InvalidOperationException>(() => session.SetNextStatement(1, source, TotalLine, 0));
    }

    [Fact]
    public void SetNextStatementUnwindsExceptionInFlightFirst()
    {
      using var debug = new DebugSession();
      var main = debug.Launch().Id;
      debug.Pause();
      debug.Session.BreakpointsManager.AddCatchpoint(new Catchpoint("System.InvalidOperationException") { BreakIfHandledByUserCode = true });
      debug.Go();
      Assert.Equal(("Program.Throw", Line("throw new InvalidOperation")), debug.Top(debug.WaitFor(TargetEventType.TargetExceptionThrown)));
      bool InFlight() => debug.Session.QueuedTasks.Invoke(() => Thread(debug, main).GetCurrentException() != null);
      Assert.True(InFlight());
      // refused while the exception is in flight: it is intercepted first
      Assert.Equal(0, debug.Session.SetNextStatement(main, 0));
      Assert.Equal(("Program.Throw", Line("int Throw(int x)") + 1), debug.Top(debug.WaitFor(TargetEventType.TargetStopped)));
      Assert.False(InFlight());
    }
  }
}
