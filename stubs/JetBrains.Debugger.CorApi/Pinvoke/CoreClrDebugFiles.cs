// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.Pinvoke): where the dbgshim library
// (the public CoreCLR debugging shim) is found.
using System;
using System.Runtime.InteropServices;
using JetBrains.Util;

namespace JetBrains.Debugger.CorApi.Pinvoke
{
  public sealed class CoreClrDebugFiles
  {
    public CoreClrDebugFiles(FileSystemPath dbgShimLibrary) { DbgShimLibrary = dbgShimLibrary; }

    public FileSystemPath DbgShimLibrary { get; }

    public static string DbgShimFileName =>
      OperatingSystem.IsWindows() ? "dbgshim.dll" : OperatingSystem.IsMacOS() ? "libdbgshim.dylib" : "libdbgshim.so";

    public static CoreClrDebugFiles FromLocalInstallation() =>
      new(FileSystemPath.Parse(AppContext.BaseDirectory) / DbgShimFileName);
  }
}
