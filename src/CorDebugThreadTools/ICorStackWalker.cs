/*
 * Declares a stack walker that turns a thread into its list of frames, and a factory that builds a
 * walker for either a live process or a dump.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.CorDebugThreadTools
{
  public interface ICorStackWalker
  {
    IReadOnlyList<ICorDebugFrame> Walk(ICorDebugThread thread);
  }

  public interface IStackWalkerFactory
  {
    ICorStackWalker CreateStackWalker(StackWalkerType type);
  }

  public enum StackWalkerType
  {
    Live,
    Dump
  }
}
