/*
 * Implements the two COM callbacks that the runtime debugging layer uses on a dump. The data
 * target serves memory and thread contexts from ClrMD's data reader. The library provider resolves
 * DAC and DBI files through a DumpBinaryLocator. Both return 0 on success and E_FAIL on failure.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Win32.ClrDebugging;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.ComInterfacesImpl
{
  // The data target of a dump: reads the target's memory and thread contexts through ClrMD's reader.
  public class CorDebugDataTargetImpl : ComObject, ICorDebugDataTarget
  {
    /// <summary>
    /// E_FAIL is the generic COM failure HRESULT.
    /// </summary>
    private const int E_FAIL = unchecked((int) 0x80004005);

    public CorDebugDataTargetImpl(IDataReader reader) => Reader = reader;

    public IDataReader Reader { get; }

    public int GetPlatform(out CorDebugPlatform platform)
    {
      // Any target that is not Windows counts as POSIX.
      var posix = Reader.TargetPlatform != OSPlatform.Windows;
      // Every architecture not listed, x64 included, maps to AMD64.
      platform = Reader.Architecture switch
      {
        Architecture.X86 => posix ? CorDebugPlatform.CORDB_PLATFORM_POSIX_X86 : CorDebugPlatform.CORDB_PLATFORM_WINDOWS_X86,
        Architecture.Arm => posix ? CorDebugPlatform.CORDB_PLATFORM_POSIX_ARM : CorDebugPlatform.CORDB_PLATFORM_WINDOWS_ARM,
        Architecture.Arm64 => posix ? CorDebugPlatform.CORDB_PLATFORM_POSIX_ARM64 : CorDebugPlatform.CORDB_PLATFORM_WINDOWS_ARM64,
        _ => posix ? CorDebugPlatform.CORDB_PLATFORM_POSIX_AMD64 : CorDebugPlatform.CORDB_PLATFORM_WINDOWS_AMD64
      };
      return 0;
    }

    public int ReadVirtual(ulong address, byte[] buffer, uint size, out uint read)
    {
      // Only the first size bytes of the buffer are filled. A partial read counts as success and
      // read reports how much was read, while zero bytes, including for a zero-size request, gives
      // E_FAIL.
      read = (uint) Reader.Read(address, buffer.AsSpan(0, (int) size));
      return read == 0 ? E_FAIL : 0;
    }

    /// <summary>
    /// The span is cut to contextSize, so the reader writes no more than the runtime asked for. A
    /// false return becomes E_FAIL.
    /// </summary>
    public int GetThreadContext(uint threadId, uint contextFlags, uint contextSize, byte[] context) =>
      Reader.GetThreadContext(threadId, contextFlags, context.AsSpan(0, (int) contextSize)) ? 0 : E_FAIL;
  }

  // Finds the runtime's debugging libraries (DAC, DBI) of a dump for as long as the lifetime lives.
  public class CLRDebuggingLibraryProviderImpl : ComObject, ICLRDebuggingLibraryProvider2
  {
    private const int E_FAIL = unchecked((int) 0x80004005);

    public CLRDebuggingLibraryProviderImpl(Lifetime lifetime, DumpBinaryLocator binaryLocator)
    {
      Lifetime = lifetime;
      BinaryLocator = binaryLocator;
    }

    public Lifetime Lifetime { get; }

    public DumpBinaryLocator BinaryLocator { get; }

    /// <summary>
    /// The timestamp and image size are not checked; the file name alone picks the file. Once the
    /// lifetime has ended no path is resolved, and a file that isn't found also gives E_FAIL.
    /// </summary>
    public int ProvideLibrary2(string fileName, int timestamp, int sizeOfImage, out string resolvedPath)
    {
      resolvedPath = Lifetime.IsAlive ? BinaryLocator.Locate(fileName) : null;
      return resolvedPath == null ? E_FAIL : 0;
    }
  }
}
