// Stand-in for the maker's platform library (JetBrains.Interop.WinApi and its Declarations/Constants namespaces):
// Win32 debug-event structures, constants and kernel32 imports with their documented values and layouts.
using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  public enum HResults : uint
  {
    S_OK = 0,
    CORDBG_E_NATIVE_PATCH_ALREADY_AT_ADDR = 0x80131C07,
  }

  public static class HResultHelpers
  {
    public static bool SUCCEEDED(this int hr) => hr >= 0;
    public static bool SUCCEEDED(HResults hr) => (int)hr >= 0;
    public static bool FAILED(this int hr) => hr < 0;
    public static Exception GetExceptionIfFailed(this int hr, string message) => hr < 0 ? new COMException(message, hr) : null;
    public static string GetFullMessageForHr(this int hr) => GetFullMessageForHr((HResults)hr);
    public static string GetFullMessageForHr(HResults hr) => $"HRESULT 0x{(uint)hr:X8} ({hr}): {Marshal.GetExceptionForHR((int)hr)?.Message}";
  }

  public static class NTSTATUS
  {
    public const int STATUS_SUCCESS = 0;
  }

  public enum DUPLICATE : uint
  {
    DUPLICATE_SAME_ACCESS = 2,
  }

  // Win32 DEBUG_EVENT; the union (sized by its largest member, the exception info) starts at pointer alignment as in
  // the native struct: 176 bytes on 64 bit. Only the union members the code reads are declared.
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct DEBUG_EVENT
  {
    public uint dwDebugEventCode;
    public uint dwProcessId;
    public uint dwThreadId;
    public UNION u;

    [StructLayout(LayoutKind.Explicit)]
    public struct UNION
    {
      [FieldOffset(0)] public EXCEPTION_DEBUG_INFO Exception;
      [FieldOffset(0)] public CREATE_THREAD_DEBUG_INFO CreateThread;
      [FieldOffset(0)] public CREATE_PROCESS_DEBUG_INFO CreateProcessInfo;
      [FieldOffset(0)] public LOAD_DLL_DEBUG_INFO LoadDll;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EXCEPTION_RECORD
    {
      public uint ExceptionCode;
      public uint ExceptionFlags;
      public void* ExceptionRecord;
      public void* ExceptionAddress;
      public uint NumberParameters;
      /// <summary>
      /// ExceptionInformation is declared as ulong, which matches the native ULONG_PTR array only
      /// in a 64-bit process, since a 32-bit process has 4-byte entries there.
      /// </summary>
      public fixed ulong ExceptionInformation[15];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct EXCEPTION_DEBUG_INFO
    {
      public EXCEPTION_RECORD ExceptionRecord;
      public uint dwFirstChance;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CREATE_THREAD_DEBUG_INFO
    {
      public void* hThread;
      public void* lpThreadLocalBase;
      public void* lpStartAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CREATE_PROCESS_DEBUG_INFO
    {
      public void* hFile;
      public void* hProcess;
      public void* hThread;
      public void* lpBaseOfImage;
      public uint dwDebugInfoFileOffset;
      public uint nDebugInfoSize;
      public void* lpThreadLocalBase;
      public void* lpStartAddress;
      public void* lpImageName;
      public ushort fUnicode;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LOAD_DLL_DEBUG_INFO
    {
      public void* hFile;
      public void* lpBaseOfDll;
      public uint dwDebugInfoFileOffset;
      public uint nDebugInfoSize;
      public void* lpImageName;
      public ushort fUnicode;
    }
  }

  public static unsafe class Kernel32Dll
  {
    private const string Dll = "kernel32.dll";
    [DllImport(Dll, SetLastError = true)] public static extern uint SuspendThread(void* hThread);
    [DllImport(Dll, SetLastError = true)] public static extern uint ResumeThread(void* hThread);
    [DllImport(Dll, SetLastError = true)]
    public static extern int DuplicateHandle(void* hSourceProcessHandle, void* hSourceHandle, void* hTargetProcessHandle, void** lpTargetHandle, uint dwDesiredAccess, int bInheritHandle, DUPLICATE dwOptions);
    [DllImport(Dll, SetLastError = true)]
    public static extern nint VirtualQueryEx(IntPtr hProcess, IntPtr lpAddress, ref Declarations.Structures.MEMORY_BASIC_INFORMATION lpBuffer, nint dwLength);
    [DllImport(Dll, SetLastError = true)]
    public static extern int VirtualProtectEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flNewProtect, out uint lpflOldProtect);
  }
}

namespace JetBrains.Interop.WinApi.Constants
{
  public enum DebugEventCode : uint
  {
    EXCEPTION_DEBUG_EVENT = 1,
    CREATE_THREAD_DEBUG_EVENT = 2,
    CREATE_PROCESS_DEBUG_EVENT = 3,
    EXIT_THREAD_DEBUG_EVENT = 4,
    EXIT_PROCESS_DEBUG_EVENT = 5,
    LOAD_DLL_DEBUG_EVENT = 6,
    UNLOAD_DLL_DEBUG_EVENT = 7,
    OUTPUT_DEBUG_STRING_EVENT = 8,
    RIP_EVENT = 9,
  }

  public enum DebugContinueStatus : uint
  {
    Continue = 0x00010002,
    ExceptionNotHandled = 0x80010001,
  }
}

namespace JetBrains.Interop.Windows.Declarations.Constants
{
  public enum DebugExceptionCode : uint
  {
    STATUS_BREAKPOINT = 0x80000003,
    EXCEPTION_BREAKPOINT = 0x80000003,
    EXCEPTION_SINGLE_STEP = 0x80000004,
  }
}

namespace JetBrains.Interop.WinApi.Declarations.Constants
{
  public enum MemoryProtectionConstants
  {
    PAGE_READWRITE = 0x04,
    PAGE_WRITECOPY = 0x08,
    PAGE_EXECUTE_READWRITE = 0x40,
    PAGE_EXECUTE_WRITECOPY = 0x80,
    PAGE_WRITECOMBINE = 0x400,
  }
}

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  [StructLayout(LayoutKind.Sequential)]
  public struct MEMORY_BASIC_INFORMATION
  {
    public IntPtr BaseAddress;
    public IntPtr AllocationBase;
    public uint AllocationProtect;
    public ushort PartitionId;
    public IntPtr RegionSize;
    public uint State;
    public uint Protect;
    public uint Type;
  }
}
