// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): enums and structs of the
// public CLR debugging API (cordebug.idl, corhdr.h) with their documented values and layouts.
using System.Runtime.InteropServices;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public enum CorElementType : byte
  {
    ELEMENT_TYPE_END = 0x0, ELEMENT_TYPE_VOID = 0x1, ELEMENT_TYPE_BOOLEAN = 0x2, ELEMENT_TYPE_CHAR = 0x3,
    ELEMENT_TYPE_I1 = 0x4, ELEMENT_TYPE_U1 = 0x5, ELEMENT_TYPE_I2 = 0x6, ELEMENT_TYPE_U2 = 0x7,
    ELEMENT_TYPE_I4 = 0x8, ELEMENT_TYPE_U4 = 0x9, ELEMENT_TYPE_I8 = 0xa, ELEMENT_TYPE_U8 = 0xb,
    ELEMENT_TYPE_R4 = 0xc, ELEMENT_TYPE_R8 = 0xd, ELEMENT_TYPE_STRING = 0xe, ELEMENT_TYPE_PTR = 0xf,
    ELEMENT_TYPE_BYREF = 0x10, ELEMENT_TYPE_VALUETYPE = 0x11, ELEMENT_TYPE_CLASS = 0x12, ELEMENT_TYPE_VAR = 0x13,
    ELEMENT_TYPE_ARRAY = 0x14, ELEMENT_TYPE_GENERICINST = 0x15, ELEMENT_TYPE_TYPEDBYREF = 0x16,
    ELEMENT_TYPE_I = 0x18, ELEMENT_TYPE_U = 0x19, ELEMENT_TYPE_FNPTR = 0x1b, ELEMENT_TYPE_OBJECT = 0x1c,
    ELEMENT_TYPE_SZARRAY = 0x1d, ELEMENT_TYPE_MVAR = 0x1e,
  }

  public enum CorDebugMappingResult
  {
    MAPPING_PROLOG = 0x1, MAPPING_EPILOG = 0x2, MAPPING_NO_INFO = 0x4, MAPPING_UNMAPPED_ADDRESS = 0x8,
    MAPPING_EXACT = 0x10, MAPPING_APPROXIMATE = 0x20,
  }

  public enum CorDebugStepReason
  {
    STEP_NORMAL = 0, STEP_RETURN = 1, STEP_CALL = 2, STEP_EXCEPTION_FILTER = 3, STEP_EXCEPTION_HANDLER = 4,
    STEP_INTERCEPT = 5, STEP_EXIT = 6,
  }

  public enum CorDebugInternalFrameType
  {
    STUBFRAME_NONE = 0, STUBFRAME_M2U = 1, STUBFRAME_U2M = 2, STUBFRAME_APPDOMAIN_TRANSITION = 3,
    STUBFRAME_LIGHTWEIGHT_FUNCTION = 4, STUBFRAME_FUNC_EVAL = 5, STUBFRAME_INTERNALCALL = 6,
    STUBFRAME_CLASS_INIT = 7, STUBFRAME_EXCEPTION = 8, STUBFRAME_SECURITY = 9, STUBFRAME_JIT_COMPILATION = 10,
  }

  [System.Flags]
  public enum CorDebugUnmappedStop
  {
    STOP_NONE = 0, STOP_PROLOG = 0x1, STOP_EPILOG = 0x2, STOP_NO_MAPPING_INFO = 0x4, STOP_OTHER_UNMAPPED = 0x8,
    STOP_UNMANAGED = 0x10, STOP_ALL = 0xffff,
  }

  [System.Flags]
  public enum CorDebugIntercept
  {
    INTERCEPT_NONE = 0, INTERCEPT_CLASS_INIT = 0x1, INTERCEPT_EXCEPTION_FILTER = 0x2, INTERCEPT_SECURITY = 0x4,
    INTERCEPT_CONTEXT_POLICY = 0x8, INTERCEPT_INTERCEPTION = 0x10, INTERCEPT_ALL = 0xffff,
  }

  public enum CorDebugChainReason
  {
    CHAIN_NONE = 0, CHAIN_CLASS_INIT = 0x1, CHAIN_EXCEPTION_FILTER = 0x2, CHAIN_SECURITY = 0x4,
    CHAIN_CONTEXT_POLICY = 0x8, CHAIN_INTERCEPTION = 0x10, CHAIN_PROCESS_START = 0x20, CHAIN_THREAD_START = 0x40,
    CHAIN_ENTER_MANAGED = 0x80, CHAIN_ENTER_UNMANAGED = 0x100, CHAIN_DEBUGGER_EVAL = 0x200,
    CHAIN_CONTEXT_SWITCH = 0x400, CHAIN_FUNC_EVAL = 0x800,
  }

  public enum CorDebugExceptionCallbackType
  {
    DEBUG_EXCEPTION_FIRST_CHANCE = 1, DEBUG_EXCEPTION_USER_FIRST_CHANCE = 2,
    DEBUG_EXCEPTION_CATCH_HANDLER_FOUND = 3, DEBUG_EXCEPTION_UNHANDLED = 4,
  }

  public enum CorDebugExceptionUnwindCallbackType
  {
    DEBUG_EXCEPTION_UNWIND_BEGIN = 1, DEBUG_EXCEPTION_INTERCEPTED = 2,
  }

  [System.Flags]
  public enum CorDebugThreadState { THREAD_STATE_RUNNING = 0, THREAD_STATE_SUSPENDED = 1 }

  [System.Flags]
  public enum CorDebugUserState
  {
    USER_STOP_REQUESTED = 0x1, USER_SUSPEND_REQUESTED = 0x2, USER_BACKGROUND = 0x4, USER_UNSTARTED = 0x8,
    USER_STOPPED = 0x10, USER_WAIT_SLEEP_JOIN = 0x20, USER_SUSPENDED = 0x40, USER_UNSAFE_POINT = 0x80,
    USER_THREADPOOL = 0x100,
  }

  public enum CorDebugBlockingReason { BLOCKING_NONE = 0, BLOCKING_MONITOR_CRITICAL_SECTION = 1, BLOCKING_MONITOR_EVENT = 2 }

  public struct CorDebugBlockingObject
  {
    public ICorDebugValue pBlockingObject;
    public uint dwTimeout;
    public CorDebugBlockingReason blockingReason;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct COR_TYPEID
  {
    public ulong token1;
    public ulong token2;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct COR_HEAPOBJECT
  {
    public ulong address;
    public ulong size;
    public COR_TYPEID type;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct COR_DEBUG_STEP_RANGE
  {
    public uint startOffset;
    public uint endOffset;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct COR_DEBUG_IL_TO_NATIVE_MAP
  {
    public uint ilOffset;
    public uint nativeStartOffset;
    public uint nativeEndOffset;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct CorDebugExceptionObjectStackFrame
  {
    public ICorDebugModule pModule;
    public ulong ip;
    public uint methodDef;
    public int isLastForeignExceptionFrame;
  }

  public enum CorDebugHandleType { HANDLE_STRONG = 1, HANDLE_WEAK_TRACK_RESURRECTION = 2, HANDLE_PINNED = 3 }
}
