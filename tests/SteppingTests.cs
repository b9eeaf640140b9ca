using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using CorDebug.StandIn;
using Debugger.Common.ManagedSymbols;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Client.DebuggerOptions;
using Xunit;

namespace Tests
{
  public class SteppingTests
  {
    private const string ComputeAsync = "Debuggee.Program+<ComputeAsync>d__2";

    // A launched session stopped with the main thread at the first sequence point of a line of Program's method.
    private static (DebugSession, StandInProcess) StopAt(string method, int line, Action<DebuggerSessionOptions> options = null,
      Action<StandInProcess> drive = null)
    {
      var debug = new DebugSession(options);
      var process = StandInRuntime.Find(debug.Launch().Id);
      process.Reach(process.MainThread, "Debuggee.Program", method, line);
      drive?.Invoke(process);
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      return (debug, process);
    }

    private static void AssertStep(DebugSession debug, StandInThread thread, Action step, string method, int line)
    {
      step();
      Assert.Equal(thread.Id, (uint) debug.WaitFor(TargetEventType.TargetStopped).Thread.Id);
      Assert.Equal((method, line), (thread.Top.Function.Name, thread.Top.Line));
    }

    [Fact]
    public void J06_StepIntoOutAndOverMoveToExpectedLines()
    {
      var (debug, process) = StopAt("Main", 79);
      using var _ = debug;
      var main = process.MainThread;
      AssertStep(debug, main, debug.Session.StepLine, "Square", 41);
      AssertStep(debug, main, debug.Session.StepOut, "Main", 79);
      AssertStep(debug, main, debug.Session.NextLine, "Main", 80);
      AssertStep(debug, main, debug.Session.NextInstruction, "Main", 81);
    }

    [Fact]
    public void SingleThreadSteppingIgnoresStepCompleteOfAnotherThread()
    {
      StandInThread other = null;
      var (debug, process) = StopAt("Main", 79, o => o.EnableSingleThreadStepper = true,
        p => p.Reach(other = p.AddThread(), "Debuggee.Program", "Square", 41));
      using var _ = debug;
      // another thread has a step of its own under way
      other.CreateStepper().Step(false);

      AssertStep(debug, process.MainThread, debug.Session.NextLine, "Main", 80);
      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetStopped));
      Assert.False(process.IsStopped);
    }

    [Fact]
    public void J07_StepOverAwaitStaysInStateMachineAndStepOutReachesWaiter()
    {
      StandInValue stateMachine = null;
      var (debug, process) = StopAt("Main", 81, drive: p =>
      {
        stateMachine = p.NewObject(ComputeAsync);
        p.Reach(p.MainThread, ComputeAsync, "MoveNext", 46, stateMachine);
      });
      using var _ = debug;
      debug.Session.NextLine();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      // the awaited task is not done: MoveNext returns and Main waits for the result; its continuation runs on other
      // threads, for another state machine first
      process.Reach(process.MainThread, "Debuggee.Program", "Main", 82);
      process.Reach(process.AddThread(), ComputeAsync, "MoveNext", 47, process.NewObject(ComputeAsync));
      var worker = process.AddThread();
      AssertStep(debug, worker, () => process.Reach(worker, ComputeAsync, "MoveNext", 47, stateMachine), "MoveNext", 47);

      // out of it: the debugger asks its task to tell when a wait for it ends, and stops where the waiter goes on
      var (task, notified) = (process.NewObject("System.Threading.Tasks.Task"), false);
      process.CallFunction = (f, _, args) =>
      {
        notified |= f.Name == "SetNotificationForWaitCompletion" && args[0] == task;
        return f.Name == "get_ObjectIdForDebugger" ? task : null;
      };
      debug.Session.StepOut();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.True(notified);
      AssertStep(debug, process.MainThread, () =>
      {
        process.Call(process.MainThread, process.CoreLib.FindFunction("System.Threading.Tasks.Task`1", "get_Result"));
        process.Call(process.MainThread, process.CoreLib.FindFunction("System.Threading.Tasks.Task", "NotifyDebuggerOfWaitCompletion"));
      }, "Main", 82);
    }

    [Fact]
    public void J08_SmartStepIntoListsLineCallsAndEntersChosenOne()
    {
      var (debug, process) = StopAt("Main", 79);
      using var _ = debug;
      var main = process.MainThread;
      var provider = debug.Session.Components.Resolve<CorSmartStepIntoProvider>();
      var info = debug.Session.QueuedTasks.Invoke(() => provider.GetSmartStepIntoInfo(main.Id));
      Assert.Equal(new[] { "Square", "Add", "Echo" }, info.Elements.Select(e => e.MethodName));
      info.TargetIndex = 1;
      AssertStep(debug, main, () => debug.Session.SmartStepLine(info), "Add", 31);
    }

    private static string ProgramCs([CallerFilePath] string path = "") =>
      Path.Combine(Path.GetDirectoryName(path)!, "..", "example", "Debuggee", "Program.cs");

    [Fact]
    public void J09_SetNextStatementMovesToLineOrOffset()
    {
      var (debug, process) = StopAt("Main", 79);
      using var _ = debug;
      var (session, main, source) = (debug.Session, process.MainThread, new VirtualPathSymbolManager(ProgramCs()));
      Assert.True(session.CanSetNextStatement);
      session.SetNextStatement(main.Id, source, 83, 0);
      Assert.Equal(83, main.Top.Line);
      var offset = (int) main.Top.Function.OffsetOfLine(80);
      Assert.Equal(offset, session.SetNextStatement(main.Id, offset));
      Assert.Equal(80, main.Top.Line);
      // a line with no code, before the method; a thread that isn't there
      Assert.Throws<ArgumentException>(() => session.SetNextStatement(main.Id, source, 42, 0));
      Assert.Throws<InvalidOperationException>(() => session.SetNextStatement(1, source, 80, 0));
    }

    [Fact]
    public void SetNextStatementUnwindsExceptionInFlightFirst()
    {
      var (debug, process) = StopAt("Main", 79);
      using var _ = debug;
      var main = process.MainThread;
      main.CurrentException = process.NewObject("System.InvalidOperationException");
      debug.Session.SetNextStatement(main.Id, (int) main.Top.Function.OffsetOfLine(80));
      debug.WaitFor(TargetEventType.TargetStopped);
      Assert.Equal(80, main.Top.Line);
      Assert.Null(main.CurrentException);
    }
  }
}
