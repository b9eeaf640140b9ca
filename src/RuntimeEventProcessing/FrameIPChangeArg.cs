/*
 * Declares the payload of the event processor's frame-IP signal and the listener that module
 * loading notifies for corlib.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.CorAppDomainsInfo;

namespace Mono.Debugging.Win32.RuntimeEventProcessing
{
  public record FrameIPChangeArg(ICorDebugThread Thread, ICorDebugILFrame Frame, int PreviousILOffset, int NewILOffset);

  public interface ICorLibLoadListener
  {
    void OnCorLibLoaded(CorModuleInfo moduleInfo);
  }
}
