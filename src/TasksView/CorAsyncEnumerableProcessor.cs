/*
 * Finds the debuggee's async-iterator state machines for the async-enumerable view, choosing one
 * of two sources by runtime version. When the runtime is known to predate .NET 5, it walks the
 * given tasks and unwraps each pending state-machine box. Otherwise it asks the heap view for
 * every object whose type implements IAsyncStateMachine and keeps those that convert to iterator
 * state machines. Both paths produce their results lazily, so the work happens only as the caller
 * enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using Mono.Debugging.Async.Graph.Fillers.Tasks;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task;
using Mono.Debugging.Client;
using Mono.Debugging.Client.HeapView;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Debugee;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.TasksView
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAsyncEnumerableProcessor : AsyncEnumerableProcessor<ICorValue, ICorThread>
  {
    private readonly IDebuggerSessionInternal myDebuggerSession;
    private readonly IHeapView myHeapView;

    public CorAsyncEnumerableProcessor(
        [NotNull] IDebuggerSessionInternal debuggerSession,
        [NotNull] IHeapView heapView)
    {
      myDebuggerSession = debuggerSession;
      myHeapView = heapView;
    }

    protected override IEnumerable<AsyncIteratorStateMachineDecorator<ICorValue>> GetStateMachines(
        IEnumerable<TaskDecorator<ICorValue>> tasks,
        IValueFetchOptions options,
        CancellationToken cancellationToken)
    {
      // Only a definite False takes the task path. True and an undetermined version both go to the
      // heap scan, which returns nothing when the heap view is unsupported.
      return DebugeeRuntimeEx.IsDotNetCoreAtLeast(myDebuggerSession.DebugeeRuntime, 5) == TriState.False
        ? GetStateMachinesFromTasks(tasks)
        : GetStateMachinesFromHeap(options, cancellationToken);
    }

    [NotNull]
    private static IEnumerable<AsyncIteratorStateMachineDecorator<ICorValue>> GetStateMachinesFromTasks(
        [NotNull] IEnumerable<TaskDecorator<ICorValue>> tasks)
    {
      // States are not available in all .NET, .NET 5+ does not store it in a field,
      // it's available only via undocumented, not public MethodTable api.
      foreach (TaskDecorator<ICorValue> task in tasks)
      {
        // Tasks that are not state-machine boxes, and boxes that have already completed, are
        // skipped, since this path reads iterators only from pending boxes.
        if (task is not AsyncStateMachineBoxDecorator<ICorValue> asyncBoxDecorator
            || asyncBoxDecorator.IsCompleted())
          continue;

        var stateMachine = asyncBoxDecorator.GetStateMachine();

        if (stateMachine == null)
          continue;

        // Ordinary async methods also produce state machines, so only the iterator kind is yielded
        // and the rest are dropped.
        if (stateMachine is AsyncIteratorStateMachineDecorator<ICorValue> iteratorStateMachine)
          yield return iteratorStateMachine;
      }
    }

    private IEnumerable<AsyncIteratorStateMachineDecorator<ICorValue>> GetStateMachinesFromHeap(
        [NotNull] IValueFetchOptions options,
        CancellationToken cancellationToken)
    {
      // An unsupported heap view gives an empty sequence instead of throwing, so the view simply
      // shows no iterators.
      if (!myHeapView.IsSupported)
        return Array.Empty<AsyncIteratorStateMachineDecorator<ICorValue>>();

      // The query covers types deriving from or implementing the named interface. SelectNotNull
      // drops every reference whose conversion returns null.
      return myHeapView
        .GetReferencesForInstancesAndDescendantsOf(
          "System.Runtime.CompilerServices.IAsyncStateMachine",
          null,
          cancellationToken)
        .ToCorRefs()
        .SelectNotNull(x => x.AsIteratorStateMachineSafe(options));
    }
  }
}
