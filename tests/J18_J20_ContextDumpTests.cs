/*
 * Two tests run against an x64 debuggee. The first reads and writes a stopped thread's context
 * through the session's context processor. It checks that the chain and stack-walk variants agree
 * with that context on the instruction and stack pointers, and it checks how data breakpoints land
 * in the debug registers of the one thread the runtime lets it touch. The second test attaches to
 * a live process, checks the SOS host's data target and runtime, and has the runtime's createdump
 * write a full dump of that process. It then opens the dump as a session and reads Main's frame
 * and locals from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.X64;
using Mono.Debugging.Win32.Threads;
using Xunit;

namespace Tests
{
  public class ContextDumpTests
  {
    [Fact]
    public void J18_ContextReadWrittenAndDataBreakpointsSetDebugRegisters()
    {
      using var debug = new DebugSession();
      debug.Launch();
      var thread = ((CorThreadInfo) debug.RunTo("Debuggee.Program", "Square").Thread).Thread.CorDebugThread;
      var processor = Assert.IsType<CorContextProcessor<Context64>>(debug.Session.CorContextProcessor);
      debug.Session.QueuedTasks.Invoke(() =>
      {
        // CorProcess is non-public, so it is read by reflection; the processor's calls take the
        // raw process.
        var process = (ICorDebugProcess) typeof(CorDebuggerSession).GetProperty("CorProcess", BindingFlags.NonPublic | BindingFlags.Instance)!
          .GetValue(debug.Session);
        var id = thread.GetThreadId();
        // the runtime gives a thread stopped in managed code its context, without debug registers
        var context = (Context64) processor.GetThreadContext(id, process);
        thread.GetActiveChain(out var chain);
        thread.QI<ICorDebugThread3>().CreateStackWalk(out var walk);
        Assert.Equal(context.Rip, processor.GetThreadContext(chain, ContextFlagsMask.CONTEXT_CONTROL).GetIp());
        Assert.Equal(context.Rsp, processor.GetThreadContext(walk, ContextFlagsMask.CONTEXT_CONTROL).GetSp());
        // Dr7 is cleared first, so the later expected Dr7 values hold only the bits the data
        // breakpoints set.
        context.Dr7 = 0;
        processor.SetThreadContext(context, id, process);

        // it refuses the others, which the processor logs and goes past
        var threads = process.GetThreads().OrderBy(t => t.GetThreadId() == id).ToList();
        Assert.Equal(unchecked((int) 0x80131C29), Assert.Throws<COMException>(() => processor.GetThreadContext(threads[0].GetThreadId(), process)).HResult);
        for (var slot = 0; slot < 4; slot++)
          processor.SetDataBreakpoint(slot, 0x1000 + (ulong) slot, 1u << slot, threads, process);
        var set = (Context64) processor.GetThreadContext(id, process);
        // DR7 per slot: enable bit 2n, write-only at 16+4n, length (1, 2, 4, 8 bytes: 00, 01, 11, 10) at 18+4n
        Assert.Equal(new ulong[] { 0x1000, 0x1001, 0x1002, 0x1003, 0x9D510055 }, new[] { set.Dr0, set.Dr1, set.Dr2, set.Dr3, set.Dr7 });
        processor.RemoveDataBreakpoint(1, null, threads, process);
        var removed = (Context64) processor.GetThreadContext(id, process);
        // Removing slot 1 zeroes Dr1, clears its enable bit 0x04 and its nibble 5, so 0x9D510055
        // becomes 0x9D010051.
        Assert.Equal((0UL, 0x9D010051UL), (removed.Dr1, removed.Dr7));
        processor.SetDataBreakpoint(1, 0x2000, 3, threads, process);
        // A length of 3 is none of 1, 2, 4 or 8, so the context must come back exactly as it was
        // after the removal.
        Assert.Equal(removed, (Context64) processor.GetThreadContext(id, process));
      });
    }

    [Fact]
    public void J20_SosReadsLivePidAndDumpShowsMainWithItsLocals()
    {
      // GetTempFileName creates an empty file; createdump writes over it, and the finally block
      // deletes it whatever fails.
      var dump = Path.GetTempFileName();
      try
      {
        using (var missing = new DebugSession())
          Assert.Throws<DebuggerStartupException>(() => missing.Session.Run(new DebuggerStartInfo { DumpLocation = dump + ".absent" }));

        using var live = new DebugSession();
        var child = live.StartDebuggee();
        live.Session.AttachToProcess(child.Id);
        // once Main sleeps: it starts threads after the line
        live.Session.Stop();
        // A stop can land anywhere, so the loop continues and stops again until the top frame is
        // Thread.Sleep, and the dump is taken while Main sleeps.
        while (live.Top(live.WaitFor(TargetEventType.TargetStopped)).Method != "Thread.Sleep")
        {
          live.Session.Continue();
          live.Session.Stop();
        }
        var sos = live.Session.Components.Resolve<SosHost>();
        Assert.Equal(child.Id, sos.GetDataTarget().DataReader.ProcessId);
        Assert.Same(sos.GetRuntime(), sos.GetSosData()!.Value.clrRuntime);
        Assert.NotNull(sos.GetMethodLocator());

        // createdump is started from the runtime directory; a non-zero exit code means there is no
        // dump to open.
        var dumper = System.Diagnostics.Process.Start(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "createdump"), $"--full -f {dump} {child.Id}");
        dumper.WaitForExit();
        Assert.Equal(0, dumper.ExitCode);

        using var debug = new DebugSession();
        var session = debug.Session;
        session.Run(new DebuggerStartInfo { DumpLocation = dump });
        var dumpSos = session.Components.Resolve<SosHost>();
        Assert.Same(dumpSos.GetDataTarget(), dumpSos.GetSosData()!.Value.dataTarget);
        Assert.NotNull(dumpSos.GetMethodLocator());
        Assert.IsType<CorDumpStackWalker>(session.StackWalkerFactory.CreateStackWalker(session.DebugKind.ToWalkerType()));
        session.QueuedTasks.Invoke(() =>
        {
          var thread = (CorThreadInfo) session.ThreadsManager.Threads.Single(t => t.Id == child.Id);
          // The top frame is Thread.Sleep, so index 1 is Main.
          var main = ((CorCallStack) thread.CallStack).Frames[1];
          // the dump's contexts come from the data target (by thread id: E_INVALIDARG)
          thread.Thread.CorDebugThread.QI<ICorDebugThread3>().CreateStackWalk(out var walk);
          var context = session.CorContextProcessor.GetThreadContext(walk, ContextFlagsMask.CONTEXT_CONTROL);
          // The raw bytes are read straight from the data target and reinterpreted as Context64,
          // so that their stack pointer can be compared with the one from the stack walk.
          var raw = new byte[1232];
          dumpSos.GetDataTarget().DataReader.GetThreadContext((uint) child.Id, 0x100001, raw);
          Assert.Equal(MemoryMarshal.Read<Context64>(raw).Rsp, context.GetSp());
          Assert.Equal(("Program.Main", DebugSession.Line("Thread.Sleep(args.Length > 0")), debug.Location(main));
          var locals = session.Components.Resolve<CorStackFrameValuesProvider>().GetLocals(main).Cast<IValueReference<ICorValue>>()
            .Where(l => l.DefaultName is "total" or "sum");
          Assert.Equal(new[] { 56, 3 }, locals.Select(l => BitConverter.ToInt32(l.GetValue(session.EvaluationOptions).Value.QIStrong<ICorDebugGenericValue>().GetValue())));
        });
      }
      finally
      {
        File.Delete(dump);
      }
    }
  }
}
