using System;
using System.Collections.Generic;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.Threads;

namespace Mono.Debugging.Win32.TasksView
{
  // Finds the threads that hold the monitors a thread waits for.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDeadLockFinder
  {
    public IReadOnlyList<IThread> GetBlockedBy(IThread thread) => throw new NotImplementedException();
  }
}
