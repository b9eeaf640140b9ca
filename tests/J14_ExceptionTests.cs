/*
 * Tests exception catchpoints and exception stack traces on the debuggee. Start launches a session
 * with optional session options, pauses it and adds the catchpoints, leaving the caller to resume
 * it. ThrowToken reads the debuggee DLL's metadata from disk to find the token of the
 * two-parameter Program.Throw. The cases check which catchpoint a thrown exception matches, that a
 * handled exception is skipped unless a catchpoint asks for it, that an exception thrown inside an
 * evaluation raises no stop, and the frames and text of an exception's saved trace.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CallStacks.Exceptions;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Snapshot;
using Mono.Debugging.Win32.Threads;
using Xunit;
using static Tests.DebugSession;

namespace Tests
{
  public class J14_ExceptionTests
  {
    // A launched session, paused where Main waits, with the catchpoints added.
    private static DebugSession Start(Action<DebuggerSessionOptions> options, params Catchpoint[] catchpoints)
    {
      var debug = new DebugSession(options);
      debug.Launch();
      // The catchpoints are added while the process is paused, so they are in place when it runs
      // on.
      debug.Pause();
      foreach (var catchpoint in catchpoints)
        debug.Session.BreakpointsManager.AddCatchpoint(catchpoint);
      return debug;
    }

    // The token of Program.Throw(int, string), which throws the ArgumentException.
    private static uint ThrowToken()
    {
      using var pe = new PEReader(System.IO.File.OpenRead(DebuggeeDll));
      var md = pe.GetMetadataReader();
      // Both the name and a count of two parameters must match. Single fails if none or more than
      // one method does.
      return (uint) MetadataTokens.GetToken(md.MethodDefinitions.Single(m => md.GetString(md.GetMethodDefinition(m).Name) == "Throw" &&
        md.GetMethodDefinition(m).GetParameters().Count == 2));
    }

    [Fact]
    public void J14_ThrownExceptionStopsAtMostDerivedMatchingCatchpoint()
    {
      // System.Exception and InvalidOperationException both match the thrown exception, and the
      // stop names the more derived one. The ArgumentException catchpoint does not match it.
      using var debug = Start(null, new Catchpoint("System.Exception") { BreakIfHandledByUserCode = true },
        new Catchpoint("System.InvalidOperationException") { BreakIfHandledByUserCode = true },
        new Catchpoint("System.ArgumentException") { BreakIfHandledByUserCode = true });
      debug.Go();

      var stop = (ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetExceptionThrown);
      Assert.Equal("System.InvalidOperationException", stop.ExceptionName);
      Assert.Equal(debug.Child.Id, stop.Thread.Id);
      Assert.True(stop.IsHandledByUserCode);
      Assert.Equal(("Program.Throw", Line("throw new InvalidOperationException")), debug.Top(stop));
    }

    [Fact]
    public void HandledExceptionBreaksOnlyIfAsked()
    {
      using var debug = Start(null, new Catchpoint("System.InvalidOperationException"));
      debug.RunTo("Debuggee.Frames", "Outer");
      // A catchpoint with no BreakIfHandled flag leaves no pending exception event on the way to
      // Outer.
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExceptionThrown));
    }

    [Fact]
    public void ExceptionDuringEvaluationPassesThrough()
    {
      using var debug = Start(null,
        new Catchpoint("System.ArgumentException") { BreakIfHandledByUserCode = true, BreakIfHandledByOtherCode = true });
      var session = debug.Session;
      var stop = debug.RunTo("Debuggee.Frames", "Outer");

      Assert.ThrowsAny<Exception>(() => session.QueuedTasks.Invoke(() =>
      {
        var frame = stop.Thread.CallStack.TopFrame;
        var options = session.Options.EvaluationOptions;
        var eval = frame.CreateEval();
        eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null, out var x);
        var message = session.NewString(frame, options, frame.CreateEval(), "thrown");
        var function = debug.Module().Module.GetFunctionFromToken(ThrowToken());
        // Program.Throw is invoked by func-eval with an I4 and the string "thrown". It throws, so
        // the invoke fails and ThrowsAny passes.
        return session.RuntimeInvoke(frame, new CorFunctionCall(session, function, [], [x, message], frame.CallStack.Thread, options, eval), options);
      }));
      // Even though the catchpoint asks to break on handled exceptions, the exception from the
      // evaluation left no pending event and no exception stop.
      Assert.Equal(0, debug.PendingEvents(TargetEventType.TargetExceptionThrown));
      Assert.False(session.IsStoppedOnException);
    }

    // The exception that Host.Run catches and hands to the debugger: its trace, saved when it was caught, is read at the
    // later stop, after the process has run.
    [Fact]
    public void UserUnhandledExceptionGivesTraceFramesAndStackTraceText()
    {
      // Only handling by other code is asked for, together with tracking of handled exceptions in
      // async code.
      using var debug = Start(o => o.TrackHandledExceptionsInAsyncCode = true,
        new Catchpoint("System.ArgumentException") { BreakIfHandledByOtherCode = true });
      debug.Go();

      var stop = (ExceptionTargetEventArgs) debug.WaitFor(TargetEventType.TargetExceptionThrown);
      // The exception is handled by Host.Run, which is not user code.
      Assert.False(stop.IsHandledByUserCode);
      Assert.Equal(debug.Child.Id, stop.Thread.Id);
      var session = debug.Session;
      var provider = session.Components.Resolve<CorExceptionFramesProvider>();
      var (text, traced, removed) = session.QueuedTasks.Invoke(() =>
      {
        var thread = ((IThread<ICorThread>) stop.Thread).Thread;
        // Builds the stack trace text from the thread's current exception value.
        var text = new StringBuilder().AppendStackTraceFromExceptionValue(session, thread.CorDebugThread.GetCurrentException()).ToString();
        var physical = ((ICallStack<ICorFrame>) stop.Thread.CallStack).Frames.Select(f => f.Frame).ToList();
        // The exception's trace frames are computed from the thread and its physical frames.
        var traced = provider.GetExceptionFrames(thread, physical).Cast<CorExceptionFrame>().ToList();
        // the id that holds the exception goes, and its saved trace with it
        session.ObjectIdManager.RemoveObjectId(session.ObjectIdManager.GetObjectId(thread.CorDebugThread.GetActiveException(session)));
        // The second GetExceptionFrames call, made after the object id is removed, must give no
        // frames.
        return (text, traced.Select(f => (f.GetFunction().GetToken(), f.SnapshotInfo != null)).ToList(), provider.GetExceptionFrames(thread, physical).ToList());
      });
      // The text's first line is the Throw frame with its parameter types and names, the source
      // file and Throw's line.
      Assert.Matches(@"^   at Debuggee\.Program\.Throw\(Int32 x, String message\) in .*Program\.cs:line " + Line("public static void Throw(int x, string message)") + "\n", text);
      Assert.Equal(3, traced.Count); // Throw, the lambda, Host.Run
      // The top traced frame is Throw and carries snapshot info.
      Assert.Equal((ThrowToken(), true), traced[0]);
      Assert.Empty(removed);
    }
  }
}
