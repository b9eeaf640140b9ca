using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
using CorDebug.StandIn;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Constants;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.MixedMode;
using Mono.Debugging.Win32.MixedMode.LLDBCommands;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.X64;
using Xunit;
using Request = Mono.Debugging.Win32.MixedMode.DotnetDebuggerRequest;

namespace Tests
{
  public class J21_MixedModeTests
  {
    // A request as the other party writes it: the 8-byte type at 0, the payload's 64-bit words from offset 16.
    internal static Request Bytes(Request.Type type, params (int offset, ulong value)[] payload)
    {
      var bytes = new byte[Marshal.SizeOf<Request>()];
      BinaryPrimitives.WriteUInt64LittleEndian(bytes, (ulong) type);
      foreach (var (offset, value) in payload)
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16 + offset), value);
      return MemoryMarshal.Read<Request>(bytes);
    }

    [Fact]
    public void J21_MixedModeSessionHasItsHostAndThreadStateFreezesUnlistedThreads()
    {
      using var mixed = new MixedModeSession();
      var (session, process) = (mixed.Session, mixed.Process);
      var host = Assert.IsType<CorMixedModeHost>(session.MixedModeHost);
      Assert.IsType<UnManagedCallbackHandler>(process.Owner.UnmanagedHandler);
      Assert.Equal(1, process.Owner.Win32Attach);
      var worker = process.AddThread();

      session.Stop(); // the stop goes to the host, which holds it until the native side has it
      Assert.False(mixed.Stops.TryTake(out _, 500));
      session.QueuedTasks.Invoke(() => host.SendLastStopEvent(process.MainThread.Id));
      Assert.True(mixed.Stops.TryTake(out var stop, DebugSession.Timeout));
      Assert.Equal(process.MainThread.Id, (uint) stop.Thread.Id);

      // The native side asks to run only the worker, then continues from its debug event.
      var channel = new Channel();
      var tracker = new MixedModeThreadsTracker(session, session.Logger);
      var threadState = new SetThreadStateLLDBCommand(session, session.Logger, new NativeThreadsStateHolder(tracker));
      var continueEvent = new ContinueDebugEventLLDBCommand(session, new MixedModeEventsProcessingThread(session, channel, tracker), threadState);
      new LLDBCommandsProcessor(session, new ILLDBHelperCommand[] { continueEvent, threadState }, session.Logger, channel);
      channel.Send(Bytes(Request.Type.SetThreadsState, (0, worker.Id), (8000, process.MainThread.Id)));
      channel.Send(Bytes(Request.Type.ContinueFromDebugEvent, (0, (ulong) process.Pid | (ulong) worker.Id << 32), (8, (ulong) DebugContinueStatus.Continue)));
      Assert.Equal(true, channel.Answer());
      Assert.Equal(true, channel.Answer());

      Assert.Equal(CorDebugThreadState.THREAD_STATE_SUSPENDED, process.MainThread.GetDebugState());
      Assert.Equal(CorDebugThreadState.THREAD_STATE_RUNNING, worker.GetDebugState());
      Assert.False(threadState.NeedsHandling());

      // Of the threads the native side reports, those the runtime knows are not tracked as native.
      session.QueuedTasks.Invoke(() => { tracker.OnThreadsChange(Created(worker.Id)); tracker.OnThreadsChange(Created(4242)); });
      Assert.Equal(new long[] { 4242 }, session.QueuedTasks.Invoke(() => tracker.GetNativeThreads().ToArray()));
    }

    [Fact]
    public void PostponedEventsGoToLLDBOnePerContinueBeforeTheInBandEventContinues()
    {
      using var mixed = new MixedModeSession();
      var session = mixed.Session;
      session.Stop();
      var channel = new Channel();
      var events = new MixedModeEventsProcessingThread(session, channel, new MixedModeThreadsTracker(session, session.Logger));
      var continues = 0;
      session.AfterContinueCalled.Advise(session.Lifetime, _ => continues++);

      var breakpoint = new DEBUG_EVENT { dwDebugEventCode = (uint) DebugEventCode.EXCEPTION_DEBUG_EVENT, dwThreadId = mixed.Process.MainThread.Id };
      breakpoint.u.Exception.ExceptionRecord.ExceptionCode = 0x80000003;
      events.AddWindowsEvent(breakpoint, false);
      Assert.Equal(breakpoint.dwThreadId, channel.Event().dwThreadId);
      events.AddWindowsEvent(ThreadExit(1001), true); // postponed while the native side holds the breakpoint
      // Each continue hands over one postponed event; one that arrives meanwhile is postponed too.
      foreach (var next in new uint[] { 1002, 1003 })
      {
        events.AddLLDBContinueFromDebugEvent();
        Assert.Equal(next - 1, channel.Event().dwThreadId);
        events.AddWindowsEvent(ThreadExit(next), true);
      }
      events.AddLLDBContinueFromDebugEvent();
      Assert.Equal(1003u, channel.Event().dwThreadId);
      Assert.Equal(0, session.QueuedTasks.Invoke(() => continues));

      events.AddLLDBContinueFromDebugEvent();
      Assert.True(SpinWait.SpinUntil(() => session.QueuedTasks.Invoke(() => continues) == 1, DebugSession.Timeout));
    }

    [Fact]
    public void RequestsDecodeFromTheirBytes()
    {
      Assert.Equal(new Request.SetBreakpoint { Address = 0x7ff0, Set = true },
        Bytes(Request.Type.SetBreakpointType, (0, 0x7ff0), (8, 1)).GetUnderlyingData());
      Assert.Equal(new Request.GetNextFrameRegistersTypeArg { ThreadId = 3, CurrentFramePC = 0x400, CurrentFrameSP = 0x800 },
        Bytes(Request.Type.GetNextFrameRegistersType, (0, 3), (8, 0x400), (16, 0x800)).GetUnderlyingData());
      var state = (Request.SetThreadState) Bytes(Request.Type.SetThreadsState, (0, 5), (8, 9), (8000, 7)).GetUnderlyingData();
      Assert.Equal(new ulong[] { 5, 9 }, state.ThreadsToResume);
      Assert.Equal(new ulong[] { 7 }, state.ThreadsToSuspend);
      var context = (Request.SetThreadContextType) Bytes(Request.Type.SetThreadContextType, (0, 11), (16 + 248, 0x1234)).GetUnderlyingData();
      Assert.Equal(11ul, context.ThreadId);
      Assert.Equal(0x1234ul, context.GetContext(new CorContextProcessor<Context64>()).GetIp());
      Assert.Equal(new Request.GetThreadContext { ThreadId = 12 }, Bytes(Request.Type.GetThreadContextType, (0, 12)).GetUnderlyingData());
      Assert.IsType<Request.Pause>(Bytes(Request.Type.PauseType).GetUnderlyingData());
      Assert.IsType<Request.Detach>(Bytes(Request.Type.Detach).GetUnderlyingData());
      Assert.IsType<Request.DebugActiveProcess>(Bytes(Request.Type.DebugActiveProcess).GetUnderlyingData());
      Assert.Equal(new Request.ContinueDebugEvent { ProcessId = 40, ThreadId = 41, ContinueStatus = DebugContinueStatus.ExceptionNotHandled },
        Bytes(Request.Type.ContinueFromDebugEvent, (0, 40 | 41ul << 32), (8, (ulong) DebugContinueStatus.ExceptionNotHandled)).GetUnderlyingData());
      Assert.Throws<ArgumentOutOfRangeException>(() => Bytes((Request.Type) 10).GetUnderlyingData());
    }

    [Fact]
    public void ProcessorAnswersThroughApplicableCommandAndSurvivesBadRequests()
    {
      using var lifetime = new LifetimeDefinition();
      var session = (CorDebuggerSession) DebuggerSessionContainer.CreateSession(GenericCoreClrDebuggerType.Instance, lifetime.Lifetime,
        Logger.GetLogger("J21"));
      var channel = new Channel();
      var attach = new DebugActiveProcessLLDBCommand(session);
      var threadState = new SetThreadStateLLDBCommand(session, session.Logger, null);
      new LLDBCommandsProcessor(session, new ILLDBHelperCommand[] { attach, threadState }, session.Logger, channel);

      channel.Send(Bytes((Request.Type) 99)); // unknown: logged, no answer
      channel.Send(Bytes(Request.Type.DebugActiveProcess));
      channel.Send(Bytes(Request.Type.DebugActiveProcess)); // a second attach request fails: no answer
      channel.Send(Bytes(Request.Type.SetThreadsState, (0, 8)));

      Assert.Equal(true, channel.Answer());
      Assert.True(attach.RequestReceived());
      Assert.Equal(true, channel.Answer());
      Assert.True(threadState.NeedsHandling());
      Assert.False(channel.Answers.TryTake(out _, 500));
    }

    private static DEBUG_EVENT ThreadExit(uint threadId) =>
      new() { dwDebugEventCode = (uint) DebugEventCode.EXIT_THREAD_DEBUG_EVENT, dwThreadId = threadId };

    private static DEBUG_EVENT Created(uint threadId) =>
      new() { dwDebugEventCode = (uint) DebugEventCode.CREATE_THREAD_DEBUG_EVENT, dwThreadId = threadId };

    // A mixed-mode session built by the container, attached to a running debuggee once its runtime is loaded.
    private sealed class MixedModeSession : IDisposable
    {
      private readonly LifetimeDefinition myLifetime = new();
      private readonly Process myChild;
      public readonly CoreClrDebuggerSession Session;
      public readonly StandInProcess Process;
      public readonly BlockingCollection<TargetEventArgs> Stops = new();

      public MixedModeSession()
      {
        var container = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, myLifetime.Lifetime, Logger.GetLogger("J21"));
        ((MixedModeDebuggerWorkerOptions) container.Resolve<IMixedModeDebuggerWorkerOptions>()).IsMixedModeEnabled = true;
        Session = (CoreClrDebuggerSession) container.Resolve<IDebuggerSessionInternal>();
        Session.TargetEvent += (_, e) => { if (e.IsStopEvent) Stops.Add(e); };
        myChild = System.Diagnostics.Process.Start(new ProcessStartInfo("dotnet", $"\"{DebugSession.DebuggeeDll}\" 120000") { RedirectStandardOutput = true });
        try
        {
          Session.AttachToProcess(myChild.Id);
          Assert.True(SpinWait.SpinUntil(() => Session.IsManagedRuntimeLoaded, DebugSession.Timeout));
          Process = StandInRuntime.Find(myChild.Id);
        }
        catch
        {
          Dispose();
          throw;
        }
      }

      public void Dispose()
      {
        myChild.Kill(true);
        myChild.Dispose();
        myLifetime.Terminate();
      }
    }

    // The other party's side of the channel; the named kernel objects behind the real one exist only on Windows.
    internal sealed class Channel : MemoryMapperManager
    {
      private static long ourId = Environment.ProcessId * 1000L;
      private readonly BlockingCollection<Request> myRequests = new();
      public readonly BlockingCollection<object> Answers = new();
      private readonly BlockingCollection<DEBUG_EVENT> myEvents = new();

      public Channel() : base(Interlocked.Increment(ref ourId)) { }

      public void Send(Request request) => myRequests.Add(request);

      public object Answer() => Answers.TryTake(out var answer, DebugSession.Timeout) ? answer : throw new TimeoutException();

      public override Request? GetLLDBRequest() => myRequests.TryTake(out var request, 100) ? request : null;

      public override void SetAnswerContext<T>(T context) => Answers.Add(context);

      public override void WriteEventToBeProcessedByLldb(DEBUG_EVENT @event) => myEvents.Add(@event);

      public DEBUG_EVENT Event() => myEvents.TryTake(out var ev, DebugSession.Timeout) ? ev : throw new TimeoutException();
    }
  }
}
