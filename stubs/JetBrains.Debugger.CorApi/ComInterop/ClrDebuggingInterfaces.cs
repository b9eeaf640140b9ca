// Stand-in for the maker's ICorDebug wrapper library: the CLR debugging API's entry for opening a runtime found in a
// target (ICLRDebugging), with the data target and library provider that the debugger hands it.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public enum CorDebugPlatform
  {
    CORDB_PLATFORM_WINDOWS_X86, CORDB_PLATFORM_WINDOWS_AMD64, CORDB_PLATFORM_WINDOWS_IA64, CORDB_PLATFORM_MAC_PPC,
    CORDB_PLATFORM_MAC_X86, CORDB_PLATFORM_WINDOWS_ARM, CORDB_PLATFORM_MAC_AMD64, CORDB_PLATFORM_WINDOWS_ARM64,
    CORDB_PLATFORM_POSIX_AMD64, CORDB_PLATFORM_POSIX_X86, CORDB_PLATFORM_POSIX_ARM, CORDB_PLATFORM_POSIX_ARM64
  }

  [Guid("FE06DC28-49FB-4636-A4A3-E80DB4AE116C")]
  public interface ICorDebugDataTarget : IUnknown
  {
    int GetPlatform(out CorDebugPlatform platform);
    int ReadVirtual(ulong address, byte[] buffer, uint size, out uint read);
    int GetThreadContext(uint threadId, uint contextFlags, uint contextSize, byte[] context);
  }

  [Guid("E04E2FF1-DCFD-45D5-BCD1-16FFF2FAF7BA")]
  public interface ICLRDebuggingLibraryProvider2 : IUnknown
  {
    int ProvideLibrary2(string fileName, int timestamp, int sizeOfImage, out string resolvedPath);
  }

  [Guid("D28F3C5A-9634-4206-A509-477552EEFB10")]
  public interface ICLRDebugging : IUnknown
  {
    int OpenVirtualProcess(ulong moduleBaseAddress, ICorDebugDataTarget dataTarget,
      ICLRDebuggingLibraryProvider2 libraryProvider, out ICorDebugProcess process);
  }
}
