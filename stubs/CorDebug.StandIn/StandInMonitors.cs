// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): the heap walk (ICorDebugProcess5) and the
// monitors threads hold and wait for (ICorDebugHeapValue3, ICorDebugThread4).
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;

namespace CorDebug.StandIn
{
  public sealed partial class StandInHeap
  {
    public IReadOnlyList<StandInValue> Objects
    {
      get { lock (myObjects) return myObjects.Values.OrderBy(o => o.Address).ToList(); }
    }
  }

  // An object's type id is its own address: the runtime's ids are opaque to the debugger.
  public sealed partial class StandInProcess
  {
    public int EnumerateHeap(out ICorDebugHeapEnum heapEnum)
    {
      heapEnum = new StandInHeapEnum(Heap.Objects.Select(o => new COR_HEAPOBJECT
        { address = o.Address, size = o.Size, type = new COR_TYPEID { token1 = o.Address } }).ToList());
      return 0;
    }

    public int GetTypeForTypeID(COR_TYPEID id, out ICorDebugType type)
    {
      type = Heap.ObjectAt(id.token1)?.Type;
      return type == null ? StandInRuntime.E_INVALIDARG : 0;
    }
  }

  public abstract partial class StandInHeapValue : ICorDebugHeapValue3
  {
    // Driver: the thread that holds the object's monitor (null: free).
    public StandInThread MonitorOwner { get; set; }

    public int GetThreadOwningMonitorLock(out ICorDebugThread thread, out uint acquisitionCount)
    {
      thread = MonitorOwner;
      acquisitionCount = thread == null ? 0u : 1u;
      return thread == null ? 1 : 0;
    }
  }

  public sealed partial class StandInThread : ICorDebugThread4
  {
    private readonly List<StandInHeapValue> myAwaitedMonitors = new();

    // Driver: the thread now waits to enter the object's monitor.
    public void WaitForMonitor(StandInHeapValue monitor)
    {
      lock (Process.Lock) myAwaitedMonitors.Add(monitor);
    }

    public int GetBlockingObjects(out ICorDebugBlockingObjectEnum blockingObjects)
    {
      lock (Process.Lock)
        blockingObjects = new StandInBlockingObjectEnum(myAwaitedMonitors.Select(m => new CorDebugBlockingObject
          { pBlockingObject = Process.Heap.Reference(m), dwTimeout = uint.MaxValue, blockingReason = CorDebugBlockingReason.BLOCKING_MONITOR_CRITICAL_SECTION }).ToList());
      return 0;
    }
  }

  internal sealed class StandInHeapEnum(IReadOnlyList<COR_HEAPOBJECT> items) : StandInEnum<COR_HEAPOBJECT>(items), ICorDebugHeapEnum;

  internal sealed class StandInBlockingObjectEnum(IReadOnlyList<CorDebugBlockingObject> items)
    : StandInEnum<CorDebugBlockingObject>(items), ICorDebugBlockingObjectEnum;
}
