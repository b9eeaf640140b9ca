/*
 * Adapts the shared task-node processing to the CorDebug runtime by passing its components to the
 * base class and taking deadlock status from the deadlock finder. A thread counts as deadlocked
 * exactly when the finder reports at least one thing blocking it.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task;
using Mono.Debugging.Client.TasksView;
using Mono.Debugging.Client.TasksView.Processors;
using Mono.Debugging.Win32.CallStacks.Async;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.TasksView
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTaskNodeProcessor
    : TaskNodeProcessor<ICorValue, ICorDebugModule, ICorThread, ICorFrame>
  {
    private readonly CorDeadLockFinder myDeadLockFinder;

    public CorTaskNodeProcessor(
        [NotNull] TaskIdManager<ICorValue> taskIdManager,
        [NotNull] CorAsyncMethodInfoProvider asyncMethodInfoProvider,
        [NotNull] FramesFilterer framesFilterer,
        [NotNull] CorThreadsManager threadsManager,
        [NotNull] CorDeadLockFinder deadLockFinder,
        [NotNull] CorDebuggerSession session)
      : base(session, framesFilterer, threadsManager, taskIdManager, asyncMethodInfoProvider)
    {
      myDeadLockFinder = deadLockFinder;
    }

    protected override bool IsDeadLocked(Client.Threads.IThread thread)
    {
      // An empty blocker set means not deadlocked. A single entry is enough to mark the thread.
      return !myDeadLockFinder.GetBlockedBy(thread).IsEmpty();
    }
  }
}
