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
using static Tests.DebugSession;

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
        var (process, id) = (Process(debug.Session), thread.GetThreadId());
        // the runtime gives the context of a thread stopped in managed code, without its debug registers
        var context = (Context64) processor.GetThreadContext(id, process);
        Assert.Equal(0u, (uint) context.ContextFlags & 0x10);
        thread.GetActiveChain(out var chain);
        thread.QI<ICorDebugThread3>().CreateStackWalk(out var walk);
        Assert.Equal(context.Rip, processor.GetThreadContext(chain, ContextFlagsMask.CONTEXT_CONTROL).GetIp());
        Assert.Equal(context.Rsp, processor.GetThreadContext(walk, ContextFlagsMask.CONTEXT_CONTROL).GetSp());
        context.Dr7 = 0;
        processor.SetThreadContext(context, id, process);

        // it refuses the others, which the processor logs and goes past
        var threads = process.GetThreads().OrderBy(t => t.GetThreadId() == id).ToList();
        Assert.Equal(unchecked((int) 0x80131C29), Assert.Throws<COMException>(() => processor.GetThreadContext(threads[0].GetThreadId(), process)).HResult);
        for (var slot = 0; slot < 4; slot++)
          processor.SetDataBreakpoint(slot, 0x1000 + (ulong) slot, 1u << slot, threads, process);
        var set = (Context64) processor.GetThreadContext(id, process);
        Assert.Equal(new ulong[] { 0x1000, 0x1001, 0x1002, 0x1003 }, new[] { set.Dr0, set.Dr1, set.Dr2, set.Dr3 });
        // per slot: enable bit 2n, write-only at 16+4n, length (1, 2, 4, 8 bytes: 00, 01, 11, 10) at 18+4n
        Assert.Equal(0x9D510055UL, set.Dr7);
        processor.RemoveDataBreakpoint(1, null, threads, process);
        var removed = (Context64) processor.GetThreadContext(id, process);
        Assert.Equal((0UL, 0x9D010051UL), (removed.Dr1, removed.Dr7));
        processor.SetDataBreakpoint(1, 0x2000, 3, threads, process);
        Assert.Equal(removed, (Context64) processor.GetThreadContext(id, process));
      });
    }

    [Fact]
    public void J20_SosReadsLivePidAndDumpSessionShowsMainWithItsLocals()
    {
      var dump = Path.Combine(Path.GetTempPath(), $"j20-{System.Guid.NewGuid():N}.dmp");
      try
      {
        using var live = new DebugSession();
        var child = live.StartDebuggee();
        Assert.Equal("total 56 sum 3 name counter", child.StandardOutput.ReadLine());
        live.Session.AttachToProcess(child.Id);
        // stopped once Main sleeps (it may still start its threads after the line)
        live.Session.Stop();
        var stop = live.WaitFor(TargetEventType.TargetStopped);
        while (live.Top(stop).Method != "Thread.Sleep")
        {
          live.Session.Continue();
          live.Session.Stop();
          stop = live.WaitFor(TargetEventType.TargetStopped);
        }
        var sos = live.Session.Components.Resolve<SosHost>();
        Assert.Equal(child.Id, sos.GetRuntime().DataTarget.DataReader.ProcessId);
        Assert.Same(sos.GetRuntime(), sos.GetSosData()!.Value.clrRuntime);
        Assert.NotNull(sos.GetMethodLocator());

        var createdump = System.Diagnostics.Process.Start(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "createdump"), $"--full -f \"{dump}\" {child.Id}");
        Assert.True(createdump.WaitForExit(Timeout));
        Assert.Equal(0, createdump.ExitCode);

        using var debug = new DebugSession();
        debug.Session.Run(new DebuggerStartInfo { DumpLocation = dump });
        var dumpSos = debug.Session.Components.Resolve<SosHost>();
        Assert.Same(dumpSos.GetDataTarget(), dumpSos.GetSosData()!.Value.dataTarget);
        Assert.NotNull(dumpSos.GetMethodLocator());
        Assert.IsType<CorDumpStackWalker>(debug.Session.StackWalkerFactory.CreateStackWalker(debug.Session.DebugKind.ToWalkerType()));
        debug.Session.QueuedTasks.Invoke(() =>
        {
          var main = (CorThreadInfo) debug.Session.ThreadsManager.Threads.Single(t => t.Id == child.Id);
          var frames = debug.Frames(new TargetEventArgs(TargetEventType.TargetStopped) { Thread = main });
          // the dump's context of the main thread comes through the data target (by thread id: E_INVALIDARG)
          main.Thread.CorDebugThread.QI<ICorDebugThread3>().CreateStackWalk(out var walk);
          var context = debug.Session.CorContextProcessor.GetThreadContext(walk, ContextFlagsMask.CONTEXT_CONTROL);
          var raw = new byte[1232];
          Assert.True(dumpSos.GetDataTarget().DataReader.GetThreadContext((uint) child.Id, 0x100001, raw));
          var dumped = MemoryMarshal.Read<Context64>(raw);
          Assert.Equal((dumped.Rip, dumped.Rsp), (context.GetIp(), context.GetSp()));
          Assert.Equal(("Thread.Sleep", 0), debug.Location(frames[0]));
          Assert.Equal(("Program.Main", Line("Thread.Sleep(args.Length > 0")), debug.Location(frames[1]));
          var locals = debug.Session.Components.Resolve<CorStackFrameValuesProvider>().GetLocals(frames[1]).Cast<IValueReference<ICorValue>>()
            .Where(l => l.DefaultName is "total" or "sum").Select(l => l.GetValue(debug.Session.EvaluationOptions).Value.QIStrong<ICorDebugGenericValue>());
          Assert.Equal(new[] { 56, 3 }, locals.Select(v => BitConverter.ToInt32(v.GetValue())));
        });
      }
      finally
      {
        File.Delete(dump);
      }
    }

    private static ICorDebugProcess Process(CorDebuggerSession session) =>
      (ICorDebugProcess) typeof(CorDebuggerSession).GetProperty("CorProcess", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session);
  }
}
