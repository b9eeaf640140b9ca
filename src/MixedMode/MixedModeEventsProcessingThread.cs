/*
 * Runs mixed-mode debugging events one at a time on a dedicated thread, through a state machine
 * that decides when each Windows debug event is handed to LLDB through the memory manager and when
 * the debuggee is continued. Other components post raw Windows debug events, stop events to
 * forward, LLDB's continue notifications and termination through the public Add/Send methods. The
 * thread takes them in arrival order until the session lifetime is cancelled. While LLDB is busy
 * with one event, further Windows events wait in myPostponedWinEvents and are fed to LLDB one per
 * continue notification. Thread tracking, stop notifications, continuing and exit are queued to
 * the session's main thread instead of running here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Collections;
using JetBrains.Debugger.CorApi;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Constants;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.MixedMode.LLDBCommands;
using DebugExceptionCode = JetBrains.Interop.Windows.Declarations.Constants.DebugExceptionCode;

namespace Mono.Debugging.Win32.MixedMode
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public partial class MixedModeEventsProcessingThread
  {
    private readonly CorDebuggerSession mySession;
    private readonly MemoryMapperManager myMemoryManager;
    private readonly MixedModeThreadsTracker myThreadsTracker;
    private readonly ILogger myLogger;

    public MixedModeEventsProcessingThread(CorDebuggerSession session, MemoryMapperManager memoryManager, MixedModeThreadsTracker threadsTracker)
    {
      mySession = session;
      myMemoryManager = memoryManager;
      myThreadsTracker = threadsTracker;
      myLogger = session.Logger.GetSublogger(nameof(MixedModeEventsProcessingThread));
      // The state is set before the thread starts because the first event taken is interpreted
      // against it.
      SetState(State.ProcessRunning);
      new Thread(() =>
      {
        try
        {
          while (true)
          {
            // Cancelling the session lifetime ends this wait and leaves the loop through the
            // OperationCanceledException handler below.
            var ev = myEvents.Take(mySession.Lifetime);
            LoopBody(ev);
          }
        }
        catch (OperationCanceledException)
        {
          myLogger.Trace("Processing of events was cancelled");
          // A termination event still in the collection runs first, so the remaining events are
          // then handled in the Termination state, where Windows events are just continued with
          // their own band flag.
          var toTerminate = myEvents.FirstOrDefault(ev => ev is OnTermination);
          if (toTerminate != null)
          {
            myLogger.Trace("Termination event didn't get a chance to be processed, processing it now");
            LoopBody(toTerminate);
            foreach (var ev in myEvents.Where(ev => ev != toTerminate))
              LoopBody(ev);
          }
        }
        catch (Exception exception)
        {
          // Any other exception ends the thread, and events added later are never processed.
          myLogger.Error(exception);
        }
      })
      {Name = nameof(MixedModeEventsProcessingThread)}.Start();
    }

    private void SetState(State state)
    {
      myCurrentState = state;
      myLogger.Trace($"State is set to {state}");
    }

    /// <summary>
    /// Dispatches on the event type and then on myCurrentState; a pair with no handled transition
    /// throws, which the thread's catch block logs before it stops.
    /// </summary>
    private void LoopBody(IEvent ev)
    {
      myLogger.Trace($"Processing {ev} event, current state is {myCurrentState}");
      switch (ev)
      {
        case WinDebugEvent(var Event, var OutOfBand):
          switch (myCurrentState)
          {
            case State.ProcessRunning:
              // A true result means the event was written for LLDB and the process stays stopped
              // until LLDB's continue notification arrives.
              if (OutOfBand)
              {
                if (ProcessOutOfBandEvent(Event))
                {
                  SetState(State.LLDBProcessesOutBandEvent);
                }
              }
              else
              {
                // A false result can still change the state: ProcessInBandEvent sets it for
                // exceptions other than breakpoint and single step.
                if (ProcessInBandEvent(Event))
                {
                  SetState(State.LLDBProcessesInBoundEvent);
                }
              }

              break;
            case State.Termination:
              // The CorProcess.Continue argument is the out-of-band flag: 1 continues an
              // out-of-band event, 0 an in-band one.
              mySession.CorProcess.Continue(OutOfBand.ToInt());
              break;
            case State.LLDBProcessesInBoundEventExpectedToJustContinueDebugEvent:
            case State.LLDBProcessesInBoundEvent:
            case State.LLDBProcessesPostponedOutOfBandEvent:
              // LLDB is still busy, so an in-band event during managed evaluation is continued on
              // the main thread; any other event is postponed and the process continued until LLDB
              // asks for more.
              if (SkipInBandEventOnEvaluating(new WinDebugEvent(Event, OutOfBand)))
                break;
              ProcessOutOfBandEvent(Event, postpone: true);
              break;
            default:
              ThrowEventIsNotExpected(ev);
              break;
          }

          break;
        case SendEventToLLDB(var Event, _):
          switch (myCurrentState)
          {
            case State.ProcessRunning:
            case State.LLDBProcessesInBoundEvent:
              // Forwarding a stop event keeps the machine waiting for LLDB's continue, just as a
              // native breakpoint does.
              SetState(State.LLDBProcessesInBoundEvent);
              WriteDebugEventForLLDB(Event);
              break;
            default:
              ThrowEventIsNotExpected(ev);
              break;
          }

          break;
        case LLDBContinueFromDebugEvent when myCurrentState == State.LLDBProcessesPostponedOutOfBandEvent:
          // Postponed events go to LLDB one per continue notification; the state stays the same
          // until the queue is empty.
          if (myPostponedWinEvents.TryDequeue(out var win))
          {
            WriteDebugEventForLLDB(win.Event);
            break;
          }
          // Example: two events postponed during an in-band stop need three continues: two hand
          // them over, and the third finds the queue empty and resumes through UnManagedContinue.
          SetState(State.LLDBProcessesInBoundEvent);
          ContinueInBandEvent();
          break;
        case LLDBContinueFromDebugEvent when myCurrentState == State.LLDBProcessesInBoundEvent || myCurrentState == State.LLDBProcessesInBoundEventExpectedToJustContinueDebugEvent:
          ContinueInBandEvent();
          break;
        case LLDBContinueFromDebugEvent when myCurrentState == State.LLDBProcessesOutBandEvent:
          mySession.CorProcess.Continue(1);
          SetState(State.ProcessRunning);
          break;
        case LLDBContinueFromDebugEvent when myCurrentState == State.ProcessRunning:
          // A continue that arrives while nothing is pending for LLDB is ignored.
          break;
        case LLDBContinueFromDebugEvent:
          ThrowEventIsNotExpected(ev);
          break;
        case OnTermination:
          // An out-of-band stop still held for LLDB is released first, so the termination request
          // can run.
          if (myCurrentState == State.LLDBProcessesOutBandEvent || myCurrentState == State.LLDBProcessesPostponedOutOfBandEvent)
          {
            mySession.CorProcess.Continue(1);
            SetState(State.ProcessRunning);
          }
          mySession.QueuedTasks.QueueUserRequestToMainThread("Terminating mixed mode debugging session",
            () =>
            {
              mySession.CancelOnGoingOperations();
              mySession.Exit();
            });
          SetState(State.Termination);
          break;
        default:
          throw new IndexOutOfRangeException($"Handler for {ev.GetType()} is not implemented");
      }
    }

    private void ContinueInBandEvent()
    {
      // A postponed event takes priority over resuming, because the debuggee stays stopped until
      // every queued event has been seen by LLDB.
      if (myPostponedWinEvents.TryDequeue(out var ev))
      {
        WriteDebugEventForLLDB(ev.Event);
        SetState(State.LLDBProcessesPostponedOutOfBandEvent);
        return;
      }

      SetState(State.ProcessRunning);
      // Sets ProcessRunning before queuing the continue, so events arriving in between are handled
      // as for a running process.
      UnManagedContinue();
    }


    /// <returns>Whether we should continue execution of the managed program</returns>
    private bool ProcessOutOfBandEvent(DEBUG_EVENT ev, bool postpone = false)
    {
      // Every out-of-band exception event is continued at once and never reaches LLDB, and the
      // caller's state is left unchanged.
      if ((DebugEventCode) ev.dwDebugEventCode == DebugEventCode.EXCEPTION_DEBUG_EVENT)
      {
        myLogger.Trace("Continue from EXCEPTION_SINGLE_STEP because ICorDebug can't stop here in a synchronized state");
        mySession.CorProcess.Continue(1);
        return false;
      }

      var eventCode = (DebugEventCode) ev.dwDebugEventCode;
      // Thread creation and exit are reported to the threads tracker on the main thread, whether
      // or not the event is postponed.
      if (eventCode == DebugEventCode.CREATE_THREAD_DEBUG_EVENT ||
          eventCode == DebugEventCode.EXIT_THREAD_DEBUG_EVENT)
      {
        mySession.QueuedTasks.QueueRuntimeEventToMainThread("New thread event received",
          () => myThreadsTracker.OnThreadsChange(ev)
        );
      }

      // The copy handed to LLDB is built with LLDB's process id.
      var eventForLldb = ev.PrepareEventForLldb(mySession.MixedModeHost.AsCor().LLDBProcessId);
      if (postpone)
      {
        myLogger.Info("We have postponed an event");
        // The postponed copy is marked out-of-band, so the later dequeue writes it without
        // band-specific handling.
        myPostponedWinEvents.Enqueue(new WinDebugEvent(eventForLldb, OutOfBand: true));
        mySession.CorProcess.Continue(1);
        return false;
      }

      WriteDebugEventForLLDB(eventForLldb);
      return true;
    }

    private bool ProcessInBandEvent(DEBUG_EVENT ev)
    {
      // Every in-band event is read as an exception record below.
      AssertOnlyExceptionCanBeInBound(ev, false);
      var eventForLldb = ev.PrepareEventForLldb(mySession.MixedModeHost.AsCor().LLDBProcessId);
      var exceptionCode = (DebugExceptionCode)ev.u.Exception.ExceptionRecord.ExceptionCode;
      // Exceptions other than breakpoint and single step go to LLDB once and are remembered on the
      // host as unhandled, and the next LLDB continue resumes the process.
      if (exceptionCode != DebugExceptionCode.EXCEPTION_BREAKPOINT &&
          exceptionCode != DebugExceptionCode.EXCEPTION_SINGLE_STEP)
      {
        WriteDebugEventForLLDB(eventForLldb);
        SetState(State.LLDBProcessesInBoundEventExpectedToJustContinueDebugEvent);
        mySession.MixedModeHost.AsCor().UnHandledExceptionCode = exceptionCode;
        return false;
      }

      // The current exception is cleared for breakpoint and single-step events before LLDB sees
      // them.
      mySession.CorProcess.ClearCurrentException((int) ev.dwThreadId);
      // The first such event is sent to LLDB only; each later one also raises a stop notification
      // on the main thread.
      if (!myLoaderBreakpointMet)
      {
        WriteDebugEventForLLDB(eventForLldb);
        myLoaderBreakpointMet = true;
      }
      else
      {
        mySession.QueuedTasks.QueueRuntimeEventToMainThread("Native event", () =>
        {
          CorMixedModeUtils.SendStopNativeEventToIdea(mySession, ev.dwThreadId);
        });
        WriteDebugEventForLLDB(eventForLldb);
      }

      return true;
    }

    private void WriteDebugEventForLLDB(DEBUG_EVENT ev)
    {
      myMemoryManager.WriteEventToBeProcessedByLldb(ev);
    }


    private static void AssertOnlyExceptionCanBeInBound(DEBUG_EVENT ev, bool outOfBand)
    {
    }

    /// <summary>
    /// The continue runs on the main thread after the native threads suspended for managed
    /// evaluation are resumed.
    /// </summary>
    private void UnManagedContinue()
    {
      myLogger.Info("Processing an unmanaged continue");
      mySession.QueuedTasks.QueueRuntimeEventToMainThread("Unmanaged continue", () =>
      {
        mySession.MixedModeHost.AsCor().ResumeSuspendedNativeThreadsForManagedEvaluation();
        // State is read when the queued work runs, so a termination processed in the meantime
        // selects a plain in-band continue.
        if (!mySession.IsManagedRuntimeLoaded || myCurrentState == State.Termination)
          mySession.CorProcess.Continue(0).AssertSucceeded();
        else
          mySession.ContinueFromLLDB();
      });
    }

    /// <summary>
    /// Returns true only for an in-band event while the session is evaluating; the event is then
    /// continued on the main thread instead of being given to LLDB.
    /// </summary>
    private bool SkipInBandEventOnEvaluating(WinDebugEvent inBandEvent)
    {
      if (inBandEvent.OutOfBand || !mySession.IsEvaluating)
        return false;
      myLogger.Trace("Received an in-band event while managed evaluation");
      mySession.QueuedTasks.QueueRuntimeEventToMainThread(
        "Continue from exception event while managed evaluation",
        () =>
        {
          var ev = inBandEvent.Event;
          // A breakpoint hit during evaluation is first passed to SkipBreakpointOnEvaluation, then
          // the process is continued and the user is told in the debugger output.
          if ((DebugExceptionCode)ev.u.Exception.ExceptionRecord.ExceptionCode == DebugExceptionCode.EXCEPTION_BREAKPOINT)
            CorMixedModeUtils.SkipBreakpointOnEvaluation(mySession, ev);

          mySession.CorProcess.Continue(0);
          mySession.OnDebuggerOutput(false, $"Native exception during managed evaluation continued. {DebugEventUtil.PresentException(ev)}");
        }
      );
      return true;
    }

    private void ThrowEventIsNotExpected(IEvent ev)
    {
      throw new InvalidOperationException($"Transition from {myCurrentState} by {ev} is not expected");
    }

    /// <summary>
    /// Producer methods like this one may be called from any thread; only the processing thread
    /// takes events.
    /// </summary>
    public void AddWindowsEvent(DEBUG_EVENT ev, bool outOfBand)
    {
      myEvents.Add(new WinDebugEvent( ev, outOfBand));
    }

    public void AddSendStopEventToLLDB(DEBUG_EVENT ev, bool isFromPause)
    {
      myEvents.Add(new SendEventToLLDB(ev, isFromPause));
    }

    public void AddLLDBContinueFromDebugEvent()
    {
      myEvents.Add(new LLDBContinueFromDebugEvent());
    }

    public void SendTerminationEvent()
    {
      myEvents.Add(new OnTermination());
    }

    /// <summary>
    /// Thread-safe collection between the producers and the processing thread.
    /// </summary>
    private readonly BlockingCollection<IEvent> myEvents = new BlockingCollection<IEvent>();
    /// <summary>
    /// Windows events that arrived while LLDB was busy; used only from LoopBody, so always from one
    /// thread.
    /// </summary>
    private readonly Queue<WinDebugEvent> myPostponedWinEvents = new Queue<WinDebugEvent>();
    /// <summary>
    /// Set after the first in-band breakpoint or single step, which gets no stop notification.
    /// </summary>
    private bool myLoaderBreakpointMet;
    private State myCurrentState;


    private enum State
    {
      /// <summary>
      /// No event is waiting for LLDB.
      /// </summary>
      ProcessRunning,
      /// <summary>
      /// LLDB has an in-band stop; its continue resumes the process unless postponed events remain.
      /// </summary>
      LLDBProcessesInBoundEvent,
      /// <summary>
      /// LLDB was given an unhandled in-band exception; only a continue is accepted, and it is
      /// handled like LLDBProcessesInBoundEvent.
      /// </summary>
      LLDBProcessesInBoundEventExpectedToJustContinueDebugEvent,
      /// <summary>
      /// LLDB has an out-of-band event; its continue does an out-of-band continue.
      /// </summary>
      LLDBProcessesOutBandEvent,
      /// <summary>
      /// LLDB is draining myPostponedWinEvents.
      /// </summary>
      LLDBProcessesPostponedOutOfBandEvent,
      /// <summary>
      /// Further Windows events are only continued.
      /// </summary>
      Termination
    }

    private record struct WinDebugEvent(DEBUG_EVENT Event, bool OutOfBand) : IEvent { }

    private record struct SendEventToLLDB(DEBUG_EVENT Event, bool isFromPause) : IEvent { }

    private record struct LLDBContinueFromDebugEvent : IEvent { }

    private record struct OnTermination : IEvent { }
  }
}
