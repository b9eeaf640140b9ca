using System;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.ComInterfacesImpl;

namespace Mono.Debugging.Win32.ClrDebugging
{
  // The runtime's CLR debugging entry (ICLRDebugging): opens a runtime found in a target.
  public class ClrDebugging
  {
    public ICorDebugProcess OpenVirtualProcess(ulong moduleBaseAddress, CorDebugDataTargetImpl dataTarget,
      CLRDebuggingLibraryProviderImpl libraryProvider) => throw new NotImplementedException();
  }

  // Finds the debugging binaries (DAC, DBI) that match the runtime of a dump.
  public class DumpBinaryLocator
  {
  }
}
