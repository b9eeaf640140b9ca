/*
 * Answers an LLDB request for the registers of the caller of a given frame on a runtime thread,
 * using the CLR's managed stack walk. The walk reads each frame's context until one matches the
 * requested PC and SP. It then steps one frame further and returns that frame's IP, SP and FP. A
 * non-runtime thread, an unmatched frame or any exception gives the default result.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Win32.ThreadContexts;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public class HelpNativeStackWalk : LLDBHelperCommandBase<DotnetDebuggerRequest.GetNextFrameRegistersTypeArg,
    DotnetDebuggerRequest.GetNextFrameRegistersTypeResult>
  {
    private CorDebuggerSession mySession;
    private readonly ILogger myLogger;

    public HelpNativeStackWalk(CorDebuggerSession session)
    {
      mySession = session;
      myLogger = mySession.Logger.GetSublogger(typeof(HelpNativeStackWalk).FullName);
    }

    // ReSharper disable once NotNullMemberIsNotInitialized
    public override DotnetDebuggerRequest.GetNextFrameRegistersTypeResult Execute(
      DotnetDebuggerRequest.GetNextFrameRegistersTypeArg context)
    {
      try
      {
        return ExecuteInternal(context);
      }
      finally
      {
        // Runs on every path, including an exception, so each request advances the debuggee
        // timestamp exactly once.
        mySession.IncrementDebuggeeTimestamp();
      }
    }

    // Expects one frame above.
    private DotnetDebuggerRequest.GetNextFrameRegistersTypeResult ExecuteInternal(
      DotnetDebuggerRequest.GetNextFrameRegistersTypeArg context)
    {
      // Only threads the runtime owns can be walked this way.
      if (ICorDebugProcessEx.IsNotRuntimeThread(mySession.CorProcess, (int) context.ThreadId))
      {
        return default;
      }

      try
      {
        var corThread = mySession.ThreadsManager.GetThreadById((long) context.ThreadId);
        corThread.AssertNotNull($"Thread(id={context.ThreadId}) doesn't belong to runtime threads");

        ICorDebugStackWalk stackWalk;
        HResultsEx.AssertSucceeded(
          corThread.Thread.CorDebugThread.QIStrong<ICorDebugThread3>().CreateStackWalk(out stackWalk));

        ICorDebugFrame currentFrame = null;

        myLogger.Trace($"Help stack walk request: threadId: {context.ThreadId}, pc: {context.CurrentFramePC:X}");
        // The context is read before advancing, so the first frame is checked too; the loop stops
        // at a match or when Next returns anything but zero. Example: if the third frame matches,
        // the first two are read and skipped.
        do
        {
          var stackContext = mySession.CorContextProcessor.GetThreadContext(stackWalk,
            ContextFlagsMask.CONTEXT_ALL);
          // Matching SP as well as IP separates recursive frames that share a code address but sit
          // at different stack depths.
          if (stackContext.GetIp() == context.CurrentFramePC && stackContext.GetSp() == context.CurrentFrameSP)
          {
            myLogger.Trace("context64.Rip == context.CurrentFramePC && context64.Rsp == context.CurrentFrameSP");
            HResultsEx.AssertSucceeded(stackWalk.GetFrame(out currentFrame));
            break;
          }
        } while (stackWalk.Next() == 0);


        if (currentFrame == null)
        {
          myLogger.Trace("currentFrame == null");
          return default;
        }

        myLogger.Trace(
          $"ThreadId: {context.ThreadId}, PC: 0x{context.CurrentFramePC:X}. Could find the stack frame");

        // Steps from the matched frame to its caller, whose registers are the answer; if this
        // assertion throws, the catch below returns the default result.
        HResultsEx.AssertSucceeded(stackWalk.Next());
        var threadContext =
          mySession.CorContextProcessor.GetThreadContext(stackWalk, ContextFlagsMask.CONTEXT_ALL);
        myLogger.Trace(
          $"Context was successfully read. RIP: 0x{threadContext.GetIp():X}, RSP: 0x{threadContext.GetSp():X}, RBP: 0x{threadContext.GetFp():X}");

        return new DotnetDebuggerRequest.GetNextFrameRegistersTypeResult()
        {
          PC = threadContext.GetIp(),
          SP = threadContext.GetSp(),
          FP = threadContext.GetFp()
        };
      }
      catch (Exception)
      {
        // Every exception is swallowed and logged without its details.
        myLogger.Info("Exception while processing");
        return default;
      }
    }
  }
}
