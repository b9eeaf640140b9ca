/*
 * Collects a thread's managed frames from a live process by enumerating its chains, skipping
 * unmanaged chains and chains whose frames cannot be listed, and appending the remaining frames in
 * chain order. If the chains themselves cannot be enumerated, the result is an empty list, not an
 * error.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Win32.CorDebugThreadTools
{
  public class CorLiveStackWalker : ICorStackWalker
  {
    private readonly ILogger myLogger = Logger.GetLogger<CorLiveStackWalker>();

    public IReadOnlyList<ICorDebugFrame> Walk(ICorDebugThread thread)
    {
      var frames = new List<ICorDebugFrame>();

      var (chainsResult, chains) = thread.GetChainsSafe();
      // A failed enumeration ends the walk; the message is logged only when tracing.
      if (chainsResult.FAILED())
      {
        myLogger.Trace(
          $"Failed to enumerate chains for thread {thread.GetThreadId()}: {chainsResult.GetFullMessageForHr()}");
        return EmptyList<ICorDebugFrame>.Instance;
      }

      foreach (var chain in chains)
      {
        chain.IsManaged(out var isManaged).AssertSucceeded($"chain.IsManaged(&isManaged)");
        // A zero IsManaged value marks a native chain, which contributes no frames to the result.
        if (isManaged == 0)
        {
          continue;
        }

        var (frameResult, chainFrames) = chain.GetFramesSafe();
        // As with chains, a failed frame enumeration is skipped.
        if (frameResult.FAILED())
        {
          myLogger.Trace($"Failed to enumerate frames of chain: {frameResult.GetFullMessageForHr()}");
          continue;
        }

        frames.AddRange(chainFrames);
      }

      // Debug and user state are queried only to build the trace message, so these extra calls are
      // skipped when tracing is off.
      if (myLogger.IsTraceEnabled())
      {
        thread.GetDebugState(out var debugState).AssertSucceeded($"thread.GetDebugState(&state)");
        thread.GetUserState(out var userState).AssertSucceeded($"thread.GetUserState(&userState)");
        myLogger.Trace(
          $"Walking stack of thread {thread.GetThreadId()} finished, debug state: {debugState}, user state: {userState}, frames: {frames.Count}");
      }

      return frames;
    }
  }
}
