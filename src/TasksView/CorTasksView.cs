/*
 * Supplies the generic tasks view with this debugger's threads. The thread list is taken from the
 * live process each time it is read, and the active thread is whatever the threads manager
 * currently holds, which may be null.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task;
using Mono.Debugging.Client.HeapView;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.TasksView
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTasksView(IHeapView heapView, BestFrameSelector frameSelector, CorTaskNodeProcessor nodeProcessor,
    CorAsyncEnumerableProcessor asyncEnumerableProcessor, CorThreadsManager threadsManager)
    : TasksView<ICorValue, ICorDebugModule, ICorThread, ICorFrame>(heapView, frameSelector, nodeProcessor, asyncEnumerableProcessor)
  {
    /// <summary>
    /// ToList copies the sequence, so the view works on one snapshot instead of re-querying the
    /// process.
    /// </summary>
    protected override IReadOnlyList<IThread> Threads => threadsManager.Threads.ToList<IThread>();
    protected override IThread ActiveThread => threadsManager.ActiveThread;
  }
}
