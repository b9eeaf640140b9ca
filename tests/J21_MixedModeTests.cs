/*
 * Tests the mixed-mode pieces that talk to a native debugger over a shared channel, with Channel
 * playing the native side in memory. Bytes lays out requests the way that side writes them, and
 * one test checks that each request type decodes to its payload. Another test feeds requests to
 * LLDBCommandsProcessor and checks which ones get answers. The long test sets up a mixed-mode host
 * and shows that attach is refused on Linux. On a managed-only attached debuggee, it then drives
 * thread-state changes, native thread tracking and the ordering of forwarded Windows debug events.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Autofac;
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
using Mono.Debugging.Win32.Threads;
using Xunit;
using Request = Mono.Debugging.Win32.MixedMode.DotnetDebuggerRequest;

namespace Tests
{
  public class J21_MixedModeTests
  {
    // A request as the other party writes it: the 8-byte type at 0, the payload's 64-bit words from offset 16.
    internal static Request Bytes(Request.Type type, params (int offset, ulong value)[] payload)
    {
      // The buffer has the marshalled size of Request and starts zero-filled, so every word not
      // given stays 0.
      var bytes = new byte[Marshal.SizeOf<Request>()];
      BinaryPrimitives.WriteUInt64LittleEndian(bytes, (ulong) type);
      foreach (var (offset, value) in payload)
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16 + offset), value);
      // The bytes are reinterpreted as the struct, so the payload offsets used by callers must
      // match its field layout.
      return MemoryMarshal.Read<Request>(bytes);
    }

    [Fact]
    public void J21_MixedModeHostSetsUpWhereLinuxRefusesInteropAndThreadStateFreezesUnlistedThreads()
    {
      using var debug = new DebugSession();
      var child = debug.StartDebuggee();
      using (var lifetime = new LifetimeDefinition())
      {
        // the host sets up its channel and unmanaged callback; the runtime on Linux has no interop debugging
        var mixed = MixedModeSession(lifetime.Lifetime);
        Assert.IsType<CorMixedModeHost>(mixed.MixedModeHost);
        Assert.Equal(unchecked((int) 0x8013134D), Assert.Throws<DebuggerStartupException>(() => mixed.AttachToProcess(child.Id)).InnerException!.HResult);
      }

      // The native side asks to run only a worker of the (managed-only) attached debuggee.
      var session = debug.Session;
      session.AttachToProcess(child.Id);
      // Stop is issued only once the runtime is loaded, so that the session has managed threads to
      // list.
      Assert.True(SpinWait.SpinUntil(() => session.IsManagedRuntimeLoaded, DebugSession.Timeout));
      session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      var channel = new Channel();
      // The same tracker feeds the thread-state holder here and the events thread further down.
      var tracker = new MixedModeThreadsTracker(session, session.Logger);
      var threadState = new SetThreadStateLLDBCommand(session, session.Logger, new NativeThreadsStateHolder(tracker));
      // The processor isn't kept in a variable; it reads requests from the channel and answers
      // through it.
      new LLDBCommandsProcessor(session, new ILLDBHelperCommand[] { threadState }, session.Logger, channel);
      var (main, worker) = session.QueuedTasks.Invoke(() =>
      {
        var threads = session.ThreadsManager.Threads.Select(t => ((CorThreadInfo) t).Thread.CorDebugThread).ToList();
        // The main thread's id equals the process id, and the first other thread is taken as the
        // worker.
        return (threads.Single(t => t.GetThreadId() == child.Id), threads.First(t => t.GetThreadId() != child.Id));
      });
      var workerId = session.QueuedTasks.Invoke(() => worker.GetThreadId());
      // Payload word 0 lists the worker to resume, and offset 8000 lists the main thread to
      // suspend.
      channel.Send(Bytes(Request.Type.SetThreadsState, (0, workerId), (8000, (ulong) child.Id)));
      // The processor answers true on receipt; the change itself waits until Handle runs on the
      // session's queue.
      Assert.Equal(true, channel.Answer());
      Assert.True(threadState.NeedsHandling());
      session.QueuedTasks.Invoke(threadState.Handle);
      Assert.Equal((CorDebugThreadState.THREAD_STATE_SUSPENDED, CorDebugThreadState.THREAD_STATE_RUNNING),
        session.QueuedTasks.Invoke(() => (main.GetDebugState(), worker.GetDebugState())));
      Assert.False(threadState.NeedsHandling());

      // Of the threads the native side reports, those the runtime knows are not tracked as native.
      session.QueuedTasks.Invoke(() => { tracker.OnThreadsChange(Created(workerId)); tracker.OnThreadsChange(Created(4242)); });
      Assert.Equal(new long[] { 4242 }, session.QueuedTasks.Invoke(() => tracker.GetNativeThreads().ToArray()));

      // An in-band event the native side holds is continued only after each event postponed meanwhile has been handed over.
      ((MixedModeDebuggerWorkerOptions) session.Components.Resolve<IMixedModeDebuggerWorkerOptions>()).IsMixedModeEnabled = true;
      session.QueuedTasks.Invoke(() => session.MixedModeHost.AsCor().SetUpMixedMode());
      var events = new MixedModeEventsProcessingThread(session, channel, tracker);
      var accessViolation = new DEBUG_EVENT { dwDebugEventCode = (uint) DebugEventCode.EXCEPTION_DEBUG_EVENT };
      accessViolation.u.Exception.ExceptionRecord.ExceptionCode = 0xC0000005;
      // The access violation carries thread id 0 and is passed with false, while the thread exits
      // 1, 2 and 3 are passed with true.
      events.AddWindowsEvent(accessViolation, false);
      events.AddWindowsEvent(Exited(1), true);
      events.AddWindowsEvent(Exited(2), true);
      events.AddLLDBContinueFromDebugEvent();
      events.AddLLDBContinueFromDebugEvent();
      events.AddWindowsEvent(Exited(3), true);
      events.AddLLDBContinueFromDebugEvent();
      // All four events are written in the order 0, 1, 2, 3 after three continues; one continue is
      // still owed, so the session must stay stopped.
      Assert.Equal(new uint[] { 0, 1, 2, 3 }, Enumerable.Range(0, 4).Select(_ => channel.Written().dwThreadId).ToArray());
      // Invoking an empty task waits until everything queued before it has run.
      session.QueuedTasks.Invoke(() => { }); // what the events thread queued for the main thread has run
      Assert.False(session.IsRunning);
      events.AddLLDBContinueFromDebugEvent();
      // The fourth continue settles the last written event, after which the session resumes.
      Assert.True(SpinWait.SpinUntil(() => session.IsRunning, DebugSession.Timeout));
    }

    [Fact]
    public void RequestsDecodeFromTheirBytes()
    {
      Assert.Equal(new Request.SetBreakpoint { Address = 0x7ff0, Set = true },
        Bytes(Request.Type.SetBreakpointType, (0, 0x7ff0), (8, 1)).GetUnderlyingData());
      Assert.Equal(new Request.GetNextFrameRegistersTypeArg { ThreadId = 3, CurrentFramePC = 0x400, CurrentFrameSP = 0x800 },
        Bytes(Request.Type.GetNextFrameRegistersType, (0, 3), (8, 0x400), (16, 0x800)).GetUnderlyingData());
      // Worked example: the words at 0 and 8 form ThreadsToResume [5, 9], and the word at 8000
      // forms ThreadsToSuspend [7]; the zero words in between appear in neither list.
      var state = (Request.SetThreadState) Bytes(Request.Type.SetThreadsState, (0, 5), (8, 9), (8000, 7)).GetUnderlyingData();
      Assert.Equal(new ulong[] { 5, 9 }, state.ThreadsToResume);
      Assert.Equal(new ulong[] { 7 }, state.ThreadsToSuspend);
      // The context starts at payload offset 16, and its instruction pointer lies 248 bytes into
      // it.
      var context = (Request.SetThreadContextType) Bytes(Request.Type.SetThreadContextType, (0, 11), (16 + 248, 0x1234)).GetUnderlyingData();
      Assert.Equal(11ul, context.ThreadId);
      Assert.Equal(0x1234ul, context.GetContext(new CorContextProcessor<Context64>()).GetIp());
      Assert.Equal(new Request.GetThreadContext { ThreadId = 12 }, Bytes(Request.Type.GetThreadContextType, (0, 12)).GetUnderlyingData());
      Assert.IsType<Request.Pause>(Bytes(Request.Type.PauseType).GetUnderlyingData());
      Assert.IsType<Request.Detach>(Bytes(Request.Type.Detach).GetUnderlyingData());
      Assert.IsType<Request.DebugActiveProcess>(Bytes(Request.Type.DebugActiveProcess).GetUnderlyingData());
      Assert.Equal(new Request.ContinueDebugEvent { ProcessId = 40, ThreadId = 41, ContinueStatus = DebugContinueStatus.ExceptionNotHandled },
        Bytes(Request.Type.ContinueFromDebugEvent, (0, 40 | 41ul << 32), (8, (ulong) DebugContinueStatus.ExceptionNotHandled)).GetUnderlyingData());
      // Type 10 is not a known request, so decoding throws.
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

      // All requests are queued before any answer is read, and the processor takes them in order.
      channel.Send(Bytes((Request.Type) 99)); // unknown: logged, no answer
      channel.Send(Bytes(Request.Type.DebugActiveProcess));
      channel.Send(Bytes(Request.Type.DebugActiveProcess)); // a second attach request fails: no answer
      channel.Send(Bytes(Request.Type.SetThreadsState, (0, 8)));

      // The first answer comes from the first attach request and the second from the thread-state
      // request.
      Assert.Equal(true, channel.Answer());
      Assert.True(attach.RequestReceived());
      Assert.Equal(true, channel.Answer());
      Assert.True(threadState.NeedsHandling());
      // After those two answers, no third one arrives within 500 ms.
      Assert.False(channel.Answers.TryTake(out _, 500));
    }

    private static DEBUG_EVENT Created(uint threadId) =>
      new() { dwDebugEventCode = (uint) DebugEventCode.CREATE_THREAD_DEBUG_EVENT, dwThreadId = threadId };

    private static DEBUG_EVENT Exited(uint threadId) =>
      new() { dwDebugEventCode = (uint) DebugEventCode.EXIT_THREAD_DEBUG_EVENT, dwThreadId = threadId };

    // A session built by the container with mixed mode on.
    private static CoreClrDebuggerSession MixedModeSession(Lifetime lifetime)
    {
      var container = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, lifetime, Logger.GetLogger("J21"));
      ((MixedModeDebuggerWorkerOptions) container.Resolve<IMixedModeDebuggerWorkerOptions>()).IsMixedModeEnabled = true;
      return (CoreClrDebuggerSession) container.Resolve<IDebuggerSessionInternal>();
    }

    // The other party's side of the channel; the named kernel objects behind the real one exist only on Windows.
    internal sealed class Channel : MemoryMapperManager
    {
      /// <summary>
      /// Seeded from the process id and incremented for each instance, so every Channel passes the
      /// base constructor a different id.
      /// </summary>
      private static long ourId = Environment.ProcessId * 1000L;
      private readonly BlockingCollection<Request> myRequests = new();
      public readonly BlockingCollection<object> Answers = new();
      private readonly BlockingCollection<DEBUG_EVENT> myWritten = new();

      public Channel() : base(Interlocked.Increment(ref ourId)) { }

      public void Send(Request request) => myRequests.Add(request);

      /// <summary>
      /// Blocks up to DebugSession.Timeout and then throws TimeoutException, so a missing answer
      /// fails the test instead of hanging it.
      /// </summary>
      public object Answer() => Answers.TryTake(out var answer, DebugSession.Timeout) ? answer : throw new TimeoutException();

      public DEBUG_EVENT Written() => myWritten.TryTake(out var written, DebugSession.Timeout) ? written : throw new TimeoutException();

      public override void WriteEventToBeProcessedByLldb(DEBUG_EVENT @event) => myWritten.Add(@event);

      /// <summary>
      /// Waits up to 100 ms and returns null when no request is queued, which lets the processor
      /// poll.
      /// </summary>
      public override Request? GetLLDBRequest() => myRequests.TryTake(out var request, 100) ? request : null;

      /// <summary>
      /// Each answer the processor sets is queued for Answer to take.
      /// </summary>
      public override void SetAnswerContext<T>(T context) => Answers.Add(context);
    }
  }
}
