using System;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Mono.Debugging.Win32.MixedMode.LLDBCommands;

namespace Mono.Debugging.Win32.MixedMode
{
  // The runtime's native debug event callback: every Win32 debug event of the process is queued to
  // the events processing thread, which decides whether LLDB or the runtime continues it.
  public class UnManagedCallbackHandler : SharpGen.Runtime.ComObject, ICorDebugUnmanagedCallback
  {
    private readonly MixedModeEventsProcessingThread myProcessingThread;
    private readonly ILogger myLogger;

    public UnManagedCallbackHandler(MixedModeEventsProcessingThread processingThread, ILogger logger)
    {
      myProcessingThread = processingThread;
      myLogger = logger;
    }

    public int DebugEvent(IntPtr debugEvent, int outOfBand)
    {
      var ev = Marshal.PtrToStructure<DEBUG_EVENT>(debugEvent);
      myLogger.Trace($"Debug event (out of band: {outOfBand != 0}) on thread {ev.dwThreadId}: {DebugEventUtil.Present(ev)}");
      myProcessingThread.AddWindowsEvent(ev, outOfBand != 0);
      return 0;
    }
  }
}
