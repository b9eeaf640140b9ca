/*
 * Declares two contracts that take a function and its module info. One returns a success flag; the
 * other either acts at once or queues the work until the process is synchronized.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.CorAppDomainsInfo;

namespace Mono.Debugging.Win32.CorFunctionDeOptimizer
{
  public interface ICorFunctionDeOptimizer
  {
    bool DeOptimizeIfNeededSafe(ICorDebugFunction function, CorModuleInfo corModuleInfo);
  }

  public interface ICorFunctionDeOptimizeScheduler
  {
    void DeOptimizeOrQueueUntilProcessSynchronized(ICorDebugFunction function, CorModuleInfo corModuleInfo);
  }
}
