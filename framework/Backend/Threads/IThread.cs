/*
 * Lets a thread object expose the back end's own thread type.
 */
using Mono.Debugging.Client.Threads;

namespace Mono.Debugging.Backend.Threads
{
  public interface IThread<out TThread> : IThread
  {
    TThread Thread { get; }
  }
}
