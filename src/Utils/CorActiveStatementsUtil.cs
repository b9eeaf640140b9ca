/*
 * Collects active statements for every thread of the debugged process. For each thread, it walks
 * the stack with a walker chosen by the session's debug kind and keeps only IL frames. It builds
 * one statement per frame and marks the frame that equals the thread's active frame.
 */
using System;
using System.Collections.Generic;
using Debugger.Common.EnC;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Util;
using Microsoft.DiaSymReader;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.Enc;
using Mono.Debugging.Win32.Frames;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.Utils;

public static class CorActiveStatementsUtil
{
  public static IReadOnlyList<ActiveStatement> GetActiveStatements(CorDebuggerSession session)
  {
    // Logs and returns null if the active frame cannot be read, so no frame of that thread is
    // marked active.
    ICorDebugFrame GetActiveFrameSafe(ICorDebugThread thread)
    {
      try
      {
        return thread.GetActiveFrame();
      }
      catch (Exception e)
      {
        session.Logger.Warn(e, ExceptionOrigin.OuterWorld, "Failed to get active frame for thread");
        return null;
      }
    }

    var activeStatements = new List<ActiveStatement>();
    foreach (var thread in session.CorProcess.GetThreads())
    {
      var debugState = thread.GetDebugState();
      switch (debugState)
      {
        // Only running and suspended threads are handled. Any other state throws, which aborts the
        // whole collection rather than skipping the thread.
        case CorDebugThreadState.THREAD_STATE_RUNNING or CorDebugThreadState.THREAD_STATE_SUSPENDED:
          {
            var activeFrame = GetActiveFrameSafe(thread)?.QI<ICorDebugILFrame>();
            foreach (var iCorDebugILFrame in session.StackWalkerFactory
                       .CreateStackWalker(session.Options.DebugKind.ToWalkerType()).Walk(thread)
                       .OfTypeQI<ICorDebugILFrame>()) // to sort in the order of callstack
            {
              try
              {
                var icorFrame = iCorDebugILFrame.ToCorFrame(session.DebugKind) as ICorIlFrame;
                // When the active frame is null, the flag is false for every frame of this thread.
                var builder = new ActiveStatementsBuilder(session, icorFrame, activeFrame != null && iCorDebugILFrame == activeFrame);
                var statement = builder.Build();

                // The builder may yield no statement for a frame, and such frames are skipped.
                if (!statement.HasValue)
                  continue;

                activeStatements.Add(statement.Value);
              }
              catch (Exception e)
              {
                // A failure on one frame is logged and only that frame is lost, so the result can
                // be partial.
                session.Logger.Error(e, "Failed to build active statement");
              }
            }
            break;
          }
        default:
          throw new InvalidOperationException($"Unknown debug state: {debugState}");
      }
    }

    return activeStatements;
  }
}
