// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.Pinvoke): the dbgshim API (launch,
// runtime-startup registration, attach), serving the stand-in runtime of CorDebug.StandIn.
using System;
using System.Collections.Generic;
using CorDebug.StandIn;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;

namespace JetBrains.Debugger.CorApi.Pinvoke
{
  public delegate void RuntimeStartupCallback(ICorDebug corDebug, int hresult);

  public static class DbgShim
  {
    public static int CreateProcessForLaunch(FileSystemPath dbgShim, string commandLine, bool suspend,
      IDictionary<string, string> environment, string currentDirectory, Action<string, bool> output,
      out int processId, out IntPtr resumeHandle) =>
      StandInRuntime.Launch(commandLine, suspend, environment, currentDirectory, output, out processId, out resumeHandle);

    public static int ResumeProcess(IntPtr resumeHandle) => StandInRuntime.Resume(resumeHandle);

    public static int CloseResumeHandle(IntPtr resumeHandle) => 0;

    public static int RegisterForRuntimeStartup(FileSystemPath dbgShim, int processId, RuntimeStartupCallback callback,
      out IntPtr unregisterToken) =>
      StandInRuntime.RegisterForStartup(processId, (corDebug, hr) => callback(corDebug, hr), out unregisterToken);

    public static int UnregisterForRuntimeStartup(IntPtr unregisterToken) => StandInRuntime.UnregisterForStartup(unregisterToken);

    public static int CreateDebuggingInterfaceForProcess(FileSystemPath dbgShim, int processId, out ICorDebug corDebug)
    {
      corDebug = StandInRuntime.IsRunning(processId) ? new StandInCorDebug() : null;
      return corDebug == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public static int CLRCreateInstance(out ICLRDebugging clrDebugging)
    {
      clrDebugging = new StandInClrDebugging();
      return 0;
    }
  }
}
