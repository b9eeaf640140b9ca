/*
 * Adds an extension that opens a virtual debugger process over a data reader. It wraps the reader
 * as a data target and builds a library provider from the binary locator and lifetime.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Impl;
using JetBrains.Lifetimes;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Client.StartInfos;
using Mono.Debugging.Win32.ClrDebugging;
using Mono.Debugging.Win32.ComInterfacesImpl;

namespace Mono.Debugging.Win32.Utils;

public static class ClrDebuggingUtil
{
  public static ICorDebugProcess OpenVirtualProcess(
    this ClrDebugging.ClrDebugging clrDebugging, IDataReader reader, ClrInfo clrInfo,
    DumpBinaryLocator binaryLocator, Lifetime lifetime)
  {
    var corDataTarget = new CorDebugDataTargetImpl(reader);
    var libraryProvider = new CLRDebuggingLibraryProviderImpl(lifetime, binaryLocator);

    // The image base of the runtime module is passed as the address of the runtime inside the
    // target.
    var clrhost = clrInfo.ModuleInfo.ImageBase;
    return clrDebugging.OpenVirtualProcess(clrhost, corDataTarget, libraryProvider);
  }
}
