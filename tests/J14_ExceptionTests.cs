using System;
using System.Linq;
using System.Text;
using Autofac;
using CorDebug.StandIn;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CallStacks.Exceptions;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Snapshot;
using Xunit;

namespace Tests
{
  public class J14_ExceptionTests
  {
    // A launched session, paused, with the catchpoints added.
    private static (DebugSession, StandInProcess) Start(Action<DebuggerSessionOptions> options, params Catchpoint[] catchpoints)
    {
      var debug = new DebugSession(options);
      try
      {
        var process = StandInRuntime.Find(debug.Launch().Id);
        debug.Session.Stop();
        debug.WaitFor(TargetEventType.TargetStopped);
        foreach (var catchpoint in catchpoints)
          debug.Session.BreakpointsManager.AddCatchpoint(catchpoint);
        return (debug, process);
      }
      catch
      {
        debug.Dispose();
        throw;
      }
    }

    private static StandInValue NewException(StandInProcess process) =>
      process.Heap.Reference(process.NewObject("System.InvalidOperationException"));

    [Fact]
    public void J14_ThrownExceptionStopsAtMostDerivedMatchingCatchpoint()
    {
      var (debug, process) = Start(null, new Catchpoint("System.Exception") { BreakIfHandledByUserCode = true },
        new Catchpoint("System.InvalidOperationException") { BreakIfHandledByUserCode = true },
        new Catchpoint("System.ArgumentException") { BreakIfHandledByUserCode = true });
      using var _ = debug;
      var thread = process.MainThread;
      process.Reach(thread, "Debuggee.Program", "Throw", 64);
      process.Throw(thread, NewException(process));
      debug.Session.Continue();

      var stop = (ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetExceptionThrown);
      Assert.Equal("System.InvalidOperationException", stop.ExceptionName);
      Assert.Equal(thread.Id, (uint) stop.Thread.Id);
      Assert.True(stop.IsHandledByUserCode);
    }

    [Fact]
    public void HandledExceptionBreaksOnlyIfAskedAndUnhandledStops()
    {
      var (debug, process) = Start(null, new Catchpoint("System.ArgumentException") { BreakIfHandledByUserCode = true },
        new Catchpoint("System.InvalidOperationException"));
      using var _ = debug;
      var thread = process.MainThread;
      process.Reach(thread, "Debuggee.Program", "Throw", 64);
      process.Throw(thread, NewException(process));
      process.Throw(thread, NewException(process), caught: false);
      debug.Session.Continue();

      var stop = (ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetUnhandledExceptionThrown);
      Assert.True(stop.IsThrownFromUserCode);
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExceptionThrown));
      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.False(process.IsStopped);
    }

    [Fact]
    public void ExceptionDuringEvaluationPassesThrough()
    {
      var (debug, process) = Start(null,
        new Catchpoint("System.InvalidOperationException") { BreakIfHandledByUserCode = true, BreakIfHandledByOtherCode = true });
      using var _ = debug;
      var session = debug.Session;
      var frame = session.ThreadsManager.ActiveThread.CallStack.TopFrame;
      process.CallFunction = (_, _, _) => throw new StandInException(NewException(process));
      var options = session.Options.EvaluationOptions;
      var call = new CorFunctionCall(session, process.FindFunction("Debuggee.Program", "Square"), [], [process.Value(5)],
        frame.CallStack.Thread, options, frame.CreateEval());

      Assert.ThrowsAny<Exception>(() => session.QueuedTasks.Invoke(() => session.RuntimeInvoke(frame, call, options)));
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExceptionThrown));
      Assert.False(session.IsStoppedOnException);
    }

    [Fact]
    public void RethrownExceptionGivesTraceFramesAndStackTraceText()
    {
      var (debug, process) = Start(o => o.TrackHandledExceptionsInAsyncCode = true, new Catchpoint("System.InvalidOperationException"));
      using var _ = debug;
      var thread = process.MainThread;
      var exception = NewException(process);
      process.Reach(thread, "Debuggee.Program", "Throw", 64);
      process.Throw(thread, exception);
      process.Reach(thread, "Debuggee.Program", "Main", 81);
      process.Throw(thread, exception, caught: false, keepTrace: true);
      debug.Session.Continue();
      debug.WaitFor(TargetEventType.TargetUnhandledExceptionThrown);

      // the throw site is the first offset of line 64, the end of the native range before it
      Assert.Matches(@"^   at Debuggee\.Program\.Throw\(Int32 x\) in .*Program\.cs:line 64\n--- End of stack trace from previous location ---\n" +
        @"   at Debuggee\.Program\.Main\(String\[\] args\) in .*Program\.cs:line 81$",
        new StringBuilder().AppendStackTraceFromExceptionValue(debug.Session, exception).ToString());
      var active = debug.Session.ThreadsManager.ActiveThread;
      var physical = ((ICallStack<ICorFrame>) active.CallStack).Frames.Select(f => f.Frame).ToList();
      var traced = debug.Session.Components.Resolve<CorExceptionFramesProvider>().GetExceptionFrames(active.Thread, physical).ToList();
      var frame = Assert.IsType<CorExceptionFrame>(Assert.Single(traced));
      Assert.Equal("Throw", ((StandInFunction) frame.GetFunction()).Name);
      Assert.NotNull(frame.SnapshotInfo);
    }

    [Fact]
    public void UserUnhandledBreakpointLeadsToStop()
    {
      var (debug, process) = Start(null, new Catchpoint("System.InvalidOperationException") { BreakIfHandledByOtherCode = true });
      using var _ = debug;
      var thread = process.MainThread;
      process.Reach(thread, "Debuggee.Host", "Run", 149);
      thread.CurrentException = NewException(process);
      process.Call(thread, process.CoreLib.FindFunction("System.Diagnostics.Debugger", "BreakForUserUnhandledException"));
      debug.Session.Continue();

      var stop = (ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetExceptionThrown);
      Assert.False(stop.IsHandledByUserCode);
      Assert.Equal(thread.Id, (uint) stop.Thread.Id);
    }

    [Fact]
    public void ExceptionHandledOutsideUserCodeBreaksOnlyWhileNoOutputAssembliesAreKnown()
    {
      var (debug, process) = Start(null, new Catchpoint("System.InvalidOperationException") { BreakIfHandledByOtherCode = true });
      using var _ = debug;
      var thread = process.MainThread;
      process.Call(thread, process.CoreLib.FindFunction("System.Int32", "Parse"));
      process.Throw(thread, NewException(process));
      debug.Session.Continue();
      Assert.False(((ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetExceptionThrown)).IsHandledByUserCode);

      debug.Session.Components.Resolve<OutputAssembliesProvider>().Assemblies.Add("Debuggee");
      process.Call(thread, process.CoreLib.FindFunction("System.Int32", "Parse"));
      process.Throw(thread, NewException(process));
      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExceptionThrown));
    }
  }
}
