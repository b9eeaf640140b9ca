/*
 * Builds a snapshot of the debuggee's tasks from its heap. TasksView asks the heap view for every
 * instance of System.Threading.Tasks.Task and its descendants. It wraps each as a task decorator,
 * or as a state-machine box decorator when the object has a StateMachine field, and passes the
 * list on. TaskNodeProcessor turns each task into a TaskNode, getting its id from TaskIdManager,
 * which writes a fresh per-app-domain number into the task's id field while that field is still 0.
 * Deadlocked threads and async iterators come from the abstract hooks of the two processors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.HeapView;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.TypeSystem;

namespace Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task
{
  /// <summary>
  /// Reads Task fields by name through the wrapped object role; the stored options go to every
  /// field read.
  /// </summary>
  public class TaskDecorator<TValue>(IObjectValueRole<TValue> role, IValueFetchOptions options)
  {
    protected readonly IValueFetchOptions Options = options;

    public IObjectValueRole<TValue> Role { get; } = role;
    public IReifiedType ReifiedType => Role.ReifiedType;

    public IValueReference<TValue> GetIdFieldReference() => Role.GetInstanceFieldReference("m_taskId", true);

    /// <summary>
    /// A null read counts as 0, which GetOrCreateTaskId takes to mean that no id has been set yet;
    /// IsCompleted likewise treats a null flags read as not completed.
    /// </summary>
    public int GetId() => Role.ReadInt32Field("m_taskId", Options) ?? 0;

    // Task.m_stateFlags: RAN_TO_COMPLETION | FAULTED | CANCELED
    public bool IsCompleted() => ((Role.ReadInt32Field("m_stateFlags", Options) ?? 0) & 0x1600000) != 0;
  }

  /// <summary>
  /// TasksView picks this decorator for any task object that has a StateMachine field.
  /// </summary>
  public class AsyncStateMachineBoxDecorator<TValue>(IObjectValueRole<TValue> role, IValueFetchOptions options)
    : TaskDecorator<TValue>(role, options)
  {
    /// <summary>
    /// Returns null when the StateMachine field is missing. It returns an iterator decorator when
    /// the state machine has the &lt;&gt;v__promiseOfValueOrEnd field, and otherwise a plain async
    /// state machine decorator.
    /// </summary>
    public AsyncStateMachineDecorator<TValue> GetStateMachine()
    {
      var reference = Role.GetInstanceFieldReference("StateMachine", true);
      return reference == null ? null : reference.AsIteratorStateMachineSafe(Options) ?? new AsyncStateMachineDecorator<TValue>(reference, Options);
    }
  }

  public class AsyncIteratorStateMachineDecorator<TValue>(IValueReference<TValue> valueReference, IValueFetchOptions options)
    : AsyncStateMachineDecorator<TValue>(valueReference, options);

  public static class TaskDecoratorsEx
  {
    /// <summary>
    /// Returns the iterator decorator only when the reference gives a non-null object role that has
    /// the &lt;&gt;v__promiseOfValueOrEnd field. Every other case yields null, so callers can fall
    /// back with ??.
    /// </summary>
    public static AsyncIteratorStateMachineDecorator<TValue> AsIteratorStateMachineSafe<TValue>(this IValueReference<TValue> reference, IValueFetchOptions options)
    {
      var role = reference.AsObjectSafe(options);
      return role != null && role.GetInstanceFieldReference("<>v__promiseOfValueOrEnd", true) != null
        ? new AsyncIteratorStateMachineDecorator<TValue>(reference, options)
        : null;
    }
  }

  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class BestFrameSelector
  {
    /// <summary>
    /// Takes the top frame of the thread's call stack; a null thread or a null call stack gives
    /// null.
    /// </summary>
    public IStackFrame SelectFrame(IThread thread) => thread?.CallStack?.TopFrame;
  }

  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class FramesFilterer
  {
  }

  public abstract class TaskIdManager<TValue>(IDebuggerSessionInternal session, ITypeUniverse typeUniverse,
    BestFrameSelector frameSelector, IValueFactory<TValue> valueFactory)
  {
    /// <summary>
    /// Holds the last id handed out for each app domain id, so each domain counts 1, 2, 3 on its
    /// own. It is guarded by locking the dictionary itself.
    /// </summary>
    private readonly Dictionary<ulong, int> myLastIds = new();
    protected readonly IValueFactory<TValue> ValueFactory = valueFactory;

    protected abstract ulong GetAppDomainId(TaskDecorator<TValue> task);

    // The id goes into the task's id field (made in the debuggee at the frame).
    protected virtual void SetTaskId(TaskDecorator<TValue> task, int id, IStackFrame frame) =>
      task.GetIdFieldReference().SetValue(ValueFactory.CreatePrimitive(frame, id), null);

    public int GetOrCreateTaskId(TaskDecorator<TValue> task, IStackFrame frame)
    {
      // An id already stored in the debuggee's field is returned as is, so a task keeps its number
      // across snapshots.
      var id = task.GetId();
      if (id != 0)
        return id;
      var domain = GetAppDomainId(task);
      // Example: domain 7 has no entry, GetValueOrDefault gives 0, the task gets 1 and the entry
      // becomes 1. The next unnumbered task in domain 7 gets 2.
      lock (myLastIds)
        myLastIds[domain] = id = myLastIds.GetValueOrDefault(domain) + 1;
      // The id is written into the debuggee after the lock is released, using a primitive created
      // at the given frame.
      SetTaskId(task, id, frame);
      return id;
    }
  }

  public abstract class TaskNodeProcessor<TValue, TModule, TThread, TFrame>(IDebuggerSessionInternal session,
    FramesFilterer framesFilterer, IThreadsManager threadsManager, TaskIdManager<TValue> taskIdManager,
    IAsyncMethodInfoProvider<TModule, TFrame> asyncMethodInfoProvider)
  {
    protected readonly TaskIdManager<TValue> TaskIdManager = taskIdManager;

    protected abstract bool IsDeadLocked(IThread thread);

    /// <summary>
    /// Building a node can write an id into the debuggee through GetOrCreateTaskId, with the given
    /// frame.
    /// </summary>
    public TaskNode GetNode(TaskDecorator<TValue> task, IStackFrame frame) =>
      new(TaskIdManager.GetOrCreateTaskId(task, frame), task.IsCompleted(), task.Role.Type);

    /// <summary>
    /// Filters with the abstract IsDeadLocked and copies the result into a list.
    /// </summary>
    public IReadOnlyList<IThread> GetDeadLockedThreads(IEnumerable<IThread> threads) => threads.Where(IsDeadLocked).ToList();
  }

  public abstract class AsyncEnumerableProcessor<TValue, TThread>
  {
    protected abstract IEnumerable<AsyncIteratorStateMachineDecorator<TValue>> GetStateMachines(
      IEnumerable<TaskDecorator<TValue>> tasks, IValueFetchOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Copies the state machines into a list, so the snapshot holds a fixed result rather than a
    /// lazy sequence.
    /// </summary>
    public IReadOnlyList<AsyncIteratorStateMachineDecorator<TValue>> GetAsyncEnumerables(
      IEnumerable<TaskDecorator<TValue>> tasks, IValueFetchOptions options, CancellationToken cancellationToken) =>
      GetStateMachines(tasks, options, cancellationToken).ToList();
  }

  public sealed record TaskNode(int Id, bool IsCompleted, IMetadataTypeLite Type);

  public sealed record TasksSnapshot(IReadOnlyList<TaskNode> Tasks, IReadOnlyList<IThread> DeadLockedThreads,
    IReadOnlyList<IAsyncStateMachineDecorator> AsyncEnumerables);

  public interface ITasksView
  {
    TasksSnapshot GetSnapshot(IValueFetchOptions options, CancellationToken token);
  }

  // The tasks on the debuggee's heap (each given an id), its deadlocked threads and its pending async iterators.
  public abstract class TasksView<TValue, TModule, TThread, TFrame>(IHeapView heapView, BestFrameSelector frameSelector,
    TaskNodeProcessor<TValue, TModule, TThread, TFrame> nodeProcessor, AsyncEnumerableProcessor<TValue, TThread> asyncEnumerableProcessor)
    : ITasksView
  {
    protected abstract IReadOnlyList<IThread> Threads { get; }
    protected abstract IThread ActiveThread { get; }

    public TasksSnapshot GetSnapshot(IValueFetchOptions options, CancellationToken token)
    {
      // Without heap view support the task list is empty. References that are not
      // IValueReference<TValue>, or that have no object role, are dropped. ToList runs the heap
      // query once, because the list is read twice below.
      var tasks = !heapView.IsSupported ? new List<TaskDecorator<TValue>>() : heapView
        .GetReferencesForInstancesAndDescendantsOf("System.Threading.Tasks.Task", options, token)
        .OfType<IValueReference<TValue>>().Select(r => r.AsObjectSafe(options)).Where(r => r != null)
        .Select(r => r.GetInstanceFieldReference("StateMachine", true) != null
          ? new AsyncStateMachineBoxDecorator<TValue>(r, options)
          : new TaskDecorator<TValue>(r, options))
        .ToList();
      // New ids are created in this frame. It is the active thread's top frame, or the first
      // thread's top frame when there is no active thread; with no threads it is null.
      var frame = frameSelector.SelectFrame(ActiveThread ?? Threads.FirstOrDefault());
      // Deadlock checks run over all threads, not only those tied to the tasks found.
      return new TasksSnapshot(tasks.Select(t => nodeProcessor.GetNode(t, frame)).ToList(), nodeProcessor.GetDeadLockedThreads(Threads),
        asyncEnumerableProcessor.GetAsyncEnumerables(tasks, options, token));
    }
  }
}
