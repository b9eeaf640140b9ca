using Mono.Debugging.Client.CallStacks;

namespace Mono.Debugging.Client.Threads
{
  public interface IThread
  {
    long Id { get; }
    ICallStack CallStack { get; }
  }

  // The session's threads: the steppers resume the debuggee through it.
  public interface IThreadsManager
  {
    void ContinueWithTimeStamp();
    void ContinueAllThreadsWithTimeStamp();
  }
}
