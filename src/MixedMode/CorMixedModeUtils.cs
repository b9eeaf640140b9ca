/*
 * Builds Win32 debug-event records for the lldb process during mixed-mode debugging, and adjusts
 * them so lldb can use them. For a managed thread, an exception event is built by creating a stack
 * walk, moving it to the frame where the current exception was thrown, and taking that frame's
 * instruction pointer as the exception address. PrepareEventForLldb copies the handles in an event
 * from this process into lldb's process. The class also raises a native stop event to the session,
 * and steps past a native breakpoint hit during managed evaluation by disabling the breakpoint and
 * resetting the thread's instruction pointer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Constants;
using JetBrains.Interop.Windows.Declarations.Constants;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Events;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Win32.ThreadContexts;

namespace Mono.Debugging.Win32.MixedMode
{
  public static class CorMixedModeUtils
  {
    private static readonly ILogger ourLogger = Logger.GetLogger(typeof(CorMixedModeUtils));

    /// <summary>
    /// Reads the full context (CONTEXT_ALL) from a stack walk rather than from the live thread.
    /// This lets the reported address be a frame below the thread's current one.
    /// </summary>
    public static DEBUG_EVENT GetExceptionDebugEventFromThread(
      this CorDebuggerSession session,
      ICorDebugThread corDebugThread,
      DebugExceptionCode exceptionCode,
      bool isFirstChance)
    {
      ICorDebugStackWalk corDebugStackWalk;
      HResultsEx.AssertSucceeded(ComObjectEx.QIStrong<ICorDebugThread3>(corDebugThread).CreateStackWalk(out corDebugStackWalk));
      // Must run before the context is read, because GetThreadContext reads whichever frame the
      // walk is positioned on.
      WalkToSkipTopInternalFrameOnException(session, corDebugThread, corDebugStackWalk);
      IContext threadContext = session.CorContextProcessor.GetThreadContext(corDebugStackWalk, ContextFlagsMask.CONTEXT_ALL);
      int pid;
      HResultsEx.AssertSucceeded(session.CorProcess.GetID(out pid));
      uint threadId = corDebugThread.GetThreadId();
      // The process id comes back as an int and is cast to uint to fill the event's dwProcessId
      // field.
      return ExceptionDebugEventFromThread(threadId, (uint)pid, exceptionCode, isFirstChance, threadContext);
    }

    /// <summary>
    /// Reads only CONTEXT_CONTROL from the live thread, with no stack walk. The exception address
    /// is therefore the thread's current instruction pointer. A null context fails the assertion.
    /// </summary>
    public static DEBUG_EVENT GetExceptionDebugEventFromThread(
      this CorDebuggerSession session,
      uint threadId,
      DebugExceptionCode exceptionCode,
      bool isFirstChance)
    {
      IContext context = Assertion.NotNull<IContext>(session.CorContextProcessor.GetThreadContext(threadId, session.CorProcess, ContextFlagsMask.CONTEXT_CONTROL), "session.CorContextProcessor.GetThreadContext(threadId, session.CorProcess, ContextFlagsMask.CONTEXT_CONTROL)");
      int pid;
      HResultsEx.AssertSucceeded(session.CorProcess.GetID(out pid));
      return ExceptionDebugEventFromThread(threadId, (uint)pid, exceptionCode, isFirstChance, context);
    }

    private static unsafe DEBUG_EVENT ExceptionDebugEventFromThread(
      uint threadId,
      uint processId,
      DebugExceptionCode exceptionCode,
      bool isFirstChance,
      IContext threadContext)
    {
      // Only the code, first-chance flag, ids and address are filled in, and every other field of
      // the record stays zero.
      DEBUG_EVENT debugEvent = new DEBUG_EVENT()
      {
        dwDebugEventCode = (uint)DebugEventCode.EXCEPTION_DEBUG_EVENT
      };
      debugEvent.u.Exception.ExceptionRecord.ExceptionCode = (uint)exceptionCode;
      debugEvent.u.Exception.dwFirstChance = isFirstChance ? 1U : 0U;
      debugEvent.dwThreadId = threadId;
      debugEvent.dwProcessId = processId;
      debugEvent.u.Exception.ExceptionRecord.ExceptionAddress = (void*)threadContext.GetIp();
      ourLogger.Info($"Sending exception event to lldb, exception address is {threadContext.GetIp()}");
      return debugEvent;
    }

    public static CorMixedModeHost AsCor(this IMixedModeHost host) => (CorMixedModeHost) host;

    /// <summary>
    /// Events that carry handles are rewritten: create-thread (thread), create-process (file,
    /// process, thread) and load-dll (file). The other known event codes pass through unchanged,
    /// and an unrecognised code throws ArgumentOutOfRangeException.
    /// </summary>
    public static unsafe DEBUG_EVENT PrepareEventForLldb(this DEBUG_EVENT s, long lldbPid)
    {
      switch ((DebugEventCode) s.dwDebugEventCode)
      {
        case DebugEventCode.CREATE_THREAD_DEBUG_EVENT:
          s.u.CreateThread.hThread = (void*) DuplicateHandleForLLDBProcess((nint) s.u.CreateThread.hThread);
          return s;
        case DebugEventCode.CREATE_PROCESS_DEBUG_EVENT:
          s.u.CreateProcessInfo.hFile = (void*) DuplicateHandleForLLDBProcess((nint) s.u.CreateProcessInfo.hFile);
          s.u.CreateProcessInfo.hProcess = (void*) DuplicateHandleForLLDBProcess((nint) s.u.CreateProcessInfo.hProcess);
          s.u.CreateProcessInfo.hThread = (void*) DuplicateHandleForLLDBProcess((nint) s.u.CreateProcessInfo.hThread);
          return s;
        case DebugEventCode.LOAD_DLL_DEBUG_EVENT:
          s.u.LoadDll.hFile = (void*) DuplicateHandleForLLDBProcess((nint) s.u.LoadDll.hFile);
          return s;
        case DebugEventCode.EXCEPTION_DEBUG_EVENT:
        case DebugEventCode.EXIT_THREAD_DEBUG_EVENT:
        case DebugEventCode.EXIT_PROCESS_DEBUG_EVENT:
        case DebugEventCode.UNLOAD_DLL_DEBUG_EVENT:
        case DebugEventCode.OUTPUT_DEBUG_STRING_EVENT:
        case DebugEventCode.RIP_EVENT:
          return s;
        default:
          throw new ArgumentOutOfRangeException();
      }

      // Opens lldb's process by id on every call, so a create-process event looks it up three
      // times. The duplicate keeps the same access rights, and the source handle stays open
      // because no close option is passed. The returned value is only meaningful inside lldb's
      // process. On failure, the Win32 error code is put in the exception message.
      IntPtr DuplicateHandleForLLDBProcess(IntPtr handle)
      {
        using var lldbProcess = Process.GetProcessById((int) lldbPid);
        using var currentProcess = Process.GetCurrentProcess();
        void* lldbProcessHandle = (void*) lldbProcess.Handle;
        IntPtr currentProcessHandle = currentProcess.Handle;
        void* lpTargetHandle;
        if (Kernel32Dll.DuplicateHandle((void*) currentProcessHandle, (void*) handle, lldbProcessHandle, &lpTargetHandle, 0U, 0, DUPLICATE.DUPLICATE_SAME_ACCESS).ToBool())
          return (IntPtr) lpTargetHandle;
        int lastWin32Error = Marshal.GetLastWin32Error();
        throw new InvalidOperationException(string.Format("Could not duplicate handle, exception code is {0}", lastWin32Error));
      }
    }

    /// <summary>
    /// Raises a TargetSignaled stop event whose NativeStopBreakEvent carries the thread id. The
    /// managed thread object is only looked up once the managed runtime is loaded; until then
    /// Thread is left null.
    /// </summary>
    public static void SendStopNativeEventToIdea(
      this CorDebuggerSession corDebuggerSession,
      uint threadId)
    {
      TargetEventArgs eventArgs = new TargetEventArgs(TargetEventType.TargetSignaled)
      {
        BreakEvent = new NativeStopBreakEvent()
        {
          ThreadIdToStop = threadId
        },
        Thread = corDebuggerSession.IsManagedRuntimeLoaded ? corDebuggerSession.ThreadsManager.GetThreadById(threadId) : null,
        IsStopEvent = true
      };
      corDebuggerSession.OnTargetEvent(eventArgs);
    }

    /// <summary>
    /// Returns without moving the walk if the session is not stopped on an exception, the thread
    /// has no current exception, or the exception's stack trace has no first frame with a non-zero
    /// IP. Otherwise it advances the walk frame by frame.
    /// </summary>
    public static void WalkToSkipTopInternalFrameOnException(
      CorDebuggerSession session,
      ICorDebugThread thread,
      ICorDebugStackWalk stackWalk)
    {
      if (!session.IsStoppedOnException)
        return;
      ICorDebugValue currentException = thread.GetCurrentException();
      if (currentException == null)
        return;
      // The exception must be a reference that dereferences to an exception object. If either
      // query fails, the method throws instead of returning.
      ICorDebugReferenceValue corDebugReferenceValue = ComObjectEx.QI<ICorDebugReferenceValue>(currentException);
      ICorDebugExceptionObjectValue objectValue;
      if (corDebugReferenceValue == null)
      {
        objectValue = null;
      }
      else
      {
        objectValue = ComObjectEx.QI<ICorDebugExceptionObjectValue>(corDebugReferenceValue.Dereference());
      }
      if (objectValue == null)
        throw new InvalidOperationException("Cannot get exception object value");
      ICorDebugExceptionObjectCallStackEnum objectCallStackEnum;
      HResultsEx.AssertSucceeded(objectValue.EnumerateExceptionCallStack(out objectCallStackEnum));
      // A one-element buffer, so Next fetches only the top frame of the exception's recorded call
      // stack.
      CorDebugExceptionObjectStackFrame[] frames = new CorDebugExceptionObjectStackFrame[1];

      uint fetched;
      HResultsEx.AssertSucceeded(objectCallStackEnum.Next(1U, frames, out fetched));
      if (fetched != 1U)
        return;
      ulong ip = frames[0].ip;
      if (ip == 0UL)
        return;
      // The difference is taken in decimal so that subtracting two ulongs cannot wrap around.
      // Frames within 15 bytes count as a match. For example, with a thrown-at IP of 0x1000, a
      // walk IP of 0x1010 differs by 16 and the walk advances, while 0x100F differs by 15 and the
      // walk stops. If Next fails before a match, for instance when the frames run out, it throws.
      while (Math.Abs((decimal) ip - (decimal) session.CorContextProcessor.GetThreadContext(stackWalk, ContextFlagsMask.CONTEXT_CONTROL).GetIp()) > 15m)
      {
        if (!HResultHelpers.SUCCEEDED(stackWalk.Next()))
          throw new InvalidOperationException("Cannot walk to the frame where the exception was thrown");
      }
    }

    /// <summary>
    /// If the breakpoint at the exception address cannot be disabled, the thread is left untouched.
    /// </summary>
    public static unsafe void SkipBreakpointOnEvaluation(
      CorDebuggerSession session,
      DEBUG_EVENT debugEvent)
    {
      DEBUG_EVENT.EXCEPTION_DEBUG_INFO exception = debugEvent.u.Exception;
      session.Logger.Trace("Native breakpoint exception within managed evaluation. ");
      ulong breakpointAddress = (ulong) exception.ExceptionRecord.ExceptionAddress;
      if (!session.MixedModeHost.AsCor().DisableNativeBreakpoint(breakpointAddress))
        return;
      // The thread context is read, changed and written back while the process is synchronized, so
      // that the read and the write apply to the same stopped state.
      using (SynchronizeCorProcessCookie corProcessCookie = new SynchronizeCorProcessCookie(session.CorProcess))
      {
        IContext context = Assertion.NotNull<IContext>(session.CorContextProcessor.GetThreadContext(debugEvent.dwThreadId, session.CorProcess, ContextFlagsMask.CONTEXT_CONTROL), "session.CorContextProcessor.GetThreadContext(debugEvent.dwThreadId, session.CorProcess, ContextFlagsMask.CONTEXT_CONTROL)");
        // Moves the thread back to the breakpoint address, so execution resumes there with the
        // breakpoint disabled.
        context.SetIp(breakpointAddress);
        session.CorContextProcessor.SetThreadContext(context, debugEvent.dwThreadId, session.CorProcess);
        session.Logger.Trace("Native breakpoint was successfully skipped.");
        // Clearing the exception lets the thread continue without the breakpoint exception being
        // reported further.
        session.CorProcess.ClearCurrentException((int) debugEvent.dwThreadId);
      }
    }

  }
}
