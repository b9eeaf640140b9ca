/*
 * Disables JIT optimizations for functions once the debuggee is stopped. If the process is not
 * running, it acts at once; otherwise the function is queued and a single process-state
 * subscription is registered. That handler drains the whole queue on the first non-running state
 * and then ends. Every entry point asserts the session's main thread, and the queue and flag are
 * touched only there.
 */
using System.Collections.Generic;
using JetBrains.Collections.Viewable;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.CorFunctionDeOptimizer
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorFunctionDeOptimizeScheduler : ICorFunctionDeOptimizeScheduler
  {
    private readonly CorDebuggerSession mySession;
    private readonly ICorFunctionDeOptimizer myCorFunctionDeOptimizer;
    /// <summary>
    /// True while a subscription is pending, so later queued functions join the existing queue
    /// instead of registering another handler.
    /// </summary>
    private bool myIsDeOptimizingScheduled = false;
    private readonly List<(ICorDebugFunction, CorModuleInfo)> myQueuedOptimizedFunctions = new();

    public CorFunctionDeOptimizeScheduler(CorDebuggerSession session, ICorFunctionDeOptimizer deOptimizer,
      ILogger logger)
    {
      mySession = session;
      myCorFunctionDeOptimizer = deOptimizer;
    }

    public void DeOptimizeOrQueueUntilProcessSynchronized(ICorDebugFunction function, CorModuleInfo corModuleInfo)
    {
      mySession.QueuedTasks.AssertMainThread();
      if (!mySession.ThreadsManager.ProcessState.Value.IsRunning)
      {
        myCorFunctionDeOptimizer.DeOptimizeIfNeededSafe(function, corModuleInfo);
        return;
      }

      // Entries are not deduplicated, so the same function can be queued more than once.
      myQueuedOptimizedFunctions.Add((function, corModuleInfo));
      if (myIsDeOptimizingScheduled)
      {
        return;
      }

      AdviceToProcessSynchronized();
      myIsDeOptimizingScheduled = true;
    }

    private void AdviceToProcessSynchronized()
    {
      // AdviseUntil keeps the handler until it returns true, so returning false while running
      // waits for the next state change. The advice also ends with the session lifetime.
      mySession.ThreadsManager.ProcessState.AdviseUntil(mySession.Lifetime, state =>
      {
        mySession.QueuedTasks.AssertMainThread();
        if (state.IsRunning)
        {
          return false;
        }

        foreach (var (function, corModuleInfo) in myQueuedOptimizedFunctions)
        {
          myCorFunctionDeOptimizer.DeOptimizeIfNeededSafe(function, corModuleInfo);
        }

        myQueuedOptimizedFunctions.Clear();
        myIsDeOptimizingScheduled = false;
        return true;
      });
    }
  }
}
