/*
 * Wraps a runtime thread and reads its id once at creation. Equality and hashing use only the id,
 * so two wrappers of the same thread match as dictionary keys. Create maps null to null.
 */
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.Threads
{
  public interface ICorThread
  {
    ICorDebugThread CorDebugThread { get; }
    uint ThreadId { get; }
  }

  public sealed class CorThread : ICorThread
  {
    private CorThread(ICorDebugThread thread)
    {
      CorDebugThread = thread;
      ThreadId = thread.GetThreadId();
    }

    public ICorDebugThread CorDebugThread { get; }

    public uint ThreadId { get; }

    public static CorThread Create(ICorDebugThread thread) => thread == null ? null : new CorThread(thread);

    public override bool Equals(object obj) => obj is CorThread other && other.ThreadId == ThreadId;

    public override int GetHashCode() => ThreadId.GetHashCode();

    public override string ToString() => $"Thread {ThreadId}";
  }
}
