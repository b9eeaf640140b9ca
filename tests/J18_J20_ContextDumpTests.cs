using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autofac;
using CorDebug.StandIn;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.ClrDebugging;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.X64;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests
{
  public class ContextDumpTests
  {
    [Fact]
    public void J18_ContextReadWrittenAndDataBreakpointsSetDebugRegisters()
    {
      using var debug = new DebugSession();
      var process = StandInRuntime.Find(debug.Launch().Id);
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      var picked = debug.Session.CorContextProcessor;
      Assert.Equal(RuntimeInformation.ProcessArchitecture == Architecture.X64, picked is CorContextProcessor<Context64>);
      if (picked is DisabledContextProcessor)
        Assert.Throws<NotSupportedException>(() => picked.GetThreadContext(process.MainThread.Id, process));
      // the x64 layout works on the stand-in's buffers whatever this machine is
      var processor = picked as CorContextProcessor<Context64> ?? new CorContextProcessor<Context64>();
      var id = process.MainThread.Id;
      var context = processor.GetThreadContext(id, process);
      context.SetIp(0x1234);
      processor.SetThreadContext(context, id, process);
      Assert.Equal(0x1234UL, processor.GetThreadContext(id, process).GetIp());
      process.MainThread.GetActiveChain(out var chain);
      Assert.Equal(0x1234UL, processor.GetThreadContext(chain, ContextFlagsMask.CONTEXT_CONTROL).GetIp());
      process.MainThread.CreateStackWalk(out var walk);
      Assert.Equal(0x1234UL, processor.GetThreadContext(walk, ContextFlagsMask.CONTEXT_CONTROL).GetIp());

      var threads = process.GetThreads();
      for (var slot = 0; slot < 4; slot++)
        processor.SetDataBreakpoint(slot, 0x1000 + (ulong) slot, 1u << slot, threads, process);
      var set = (Context64) processor.GetThreadContext(id, process);
      Assert.Equal(new ulong[] { 0x1000, 0x1001, 0x1002, 0x1003 }, new[] { set.Dr0, set.Dr1, set.Dr2, set.Dr3 });
      // per slot: enable bit 2n, write-only at 16+4n, length (1, 2, 4, 8 bytes: 00, 01, 11, 10) at 18+4n
      Assert.Equal(0x9D510055UL, set.Dr7);
      processor.RemoveDataBreakpoint(1, null, threads, process);
      var removed = (Context64) processor.GetThreadContext(id, process);
      Assert.Equal(0UL, removed.Dr1);
      Assert.Equal(0x9D010051UL, removed.Dr7);
      processor.SetDataBreakpoint(1, 0x2000, 3, threads, process);
      Assert.Equal(removed, (Context64) processor.GetThreadContext(id, process));
    }

    [Fact]
    public void J20_SosReadsLivePidAndDumpWhoseMainThreadWalksToMain()
    {
      var folder = Directory.CreateTempSubdirectory("j20-");
      var lifetime = new LifetimeDefinition();
      var child = Process.Start(new ProcessStartInfo("dotnet", $"\"{DebugSession.DebuggeeDll}\" 120000") { RedirectStandardOutput = true });
      try
      {
        Assert.StartsWith("total", child.StandardOutput.ReadLine());
        var (liveContainer, live) = Build(lifetime.Lifetime);
        var stops = new BlockingCollection<TargetEventArgs>();
        live.TargetEvent += (_, e) => { if (e.Type == TargetEventType.TargetStopped) stops.Add(e); };
        live.AttachToProcess(child.Id);
        live.Stop();
        Assert.True(stops.TryTake(out _, DebugSession.Timeout));
        var liveRuntime = liveContainer.Resolve<SosHost>().GetRuntime();
        Assert.Equal(child.Id, liveRuntime.DataTarget.DataReader.ProcessId);
        Assert.Contains(liveRuntime.Threads, t => t.OSThreadId == child.Id);

        var dump = Path.Combine(folder.FullName, "debuggee.dmp");
        var createdump = Process.Start(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "createdump"), $"--withheap -f \"{dump}\" {child.Id}");
        Assert.True(createdump.WaitForExit(DebugSession.Timeout));
        Assert.Equal(0, createdump.ExitCode);
        child.Kill(true);
        child.WaitForExit();

        // a host runs the dump's start info; the session opens the dump and picks the dump walker
        var (container, session) = Build(lifetime.Lifetime);
        session.Run(new DebuggerStartInfo { DumpLocation = dump });
        var sos = container.Resolve<SosHost>();
        Assert.NotNull(sos.GetRuntime());
        var clr = sos.GetDataTarget().ClrVersions[0];
        Assert.Throws<COMException>(() => new ClrDebugging().OpenVirtualProcess(sos.GetDataTarget().DataReader, clr,
          new DumpBinaryLocator(folder.FullName), lifetime.Lifetime));
        Assert.IsType<CorDumpStackWalker>(session.StackWalkerFactory.CreateStackWalker(session.DebugKind.ToWalkerType()));
        var main = session.ThreadsManager.Threads.Single(t => t.Id == child.Id);
        var outermost = (StandInFrame) ((ICallStack<ICorFrame>) main.CallStack).Frames[^1].Frame.GetCorDebugFrame();
        Assert.Equal("Main", outermost.Function.Name);
        Assert.Equal(87, outermost.Line); // its Thread.Sleep
      }
      finally
      {
        child.Kill(true);
        lifetime.Terminate();
        folder.Delete(true);
      }
    }

    private static (IContainer, CoreClrDebuggerSession) Build(Lifetime lifetime)
    {
      var container = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, lifetime, Logger.GetLogger("J20"));
      return (container, (CoreClrDebuggerSession) container.Resolve<IDebuggerSessionInternal>());
    }
  }
}
