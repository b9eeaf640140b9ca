using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.Pinvoke;
using Mono.Debugging.Win32.ComInterfacesImpl;

namespace Mono.Debugging.Win32.ClrDebugging
{
  // The runtime's CLR debugging entry (ICLRDebugging): opens a runtime found in a target.
  public class ClrDebugging
  {
    public ICorDebugProcess OpenVirtualProcess(ulong moduleBaseAddress, CorDebugDataTargetImpl dataTarget,
      CLRDebuggingLibraryProviderImpl libraryProvider)
    {
      ICorDebugProcess process = null;
      var hr = DbgShim.CLRCreateInstance(out var clrDebugging);
      if (hr >= 0) hr = clrDebugging.OpenVirtualProcess(moduleBaseAddress, dataTarget, libraryProvider, out process);
      if (hr < 0) throw new COMException($"Could not open the runtime at {moduleBaseAddress:x} in the target", hr);
      return process;
    }
  }

  // Finds the debugging binaries (DAC, DBI) that match the runtime of a dump in the given folders (the dumped runtime's
  // own folder where the dump was made on this machine).
  public class DumpBinaryLocator
  {
    private readonly string[] myDirectories;

    public DumpBinaryLocator(params string[] directories) => myDirectories = directories;

    public string Locate(string fileName) =>
      myDirectories.Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists);
  }
}
