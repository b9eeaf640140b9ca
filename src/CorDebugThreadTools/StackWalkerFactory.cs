/*
 * Maps a StackWalkerType to a new walker on each call: Live walks chains of a running process,
 * Dump uses the ICorDebugThread3 stack walk, and any other value throws InvalidOperationException.
 */
using System;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32.CorDebugThreadTools
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class StackWalkerFactory : IStackWalkerFactory
  {
    public ICorStackWalker CreateStackWalker(StackWalkerType type)
    {
      switch (type)
      {
        case StackWalkerType.Live:
          return new CorLiveStackWalker();
        case StackWalkerType.Dump:
          return new CorDumpStackWalker();
        default:
          throw new InvalidOperationException($"Unknown {nameof(StackWalkerType)} {type}");
      }
    }
  }
}
