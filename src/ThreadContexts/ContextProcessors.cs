/*
 * Reads and writes a thread's register context through the runtime's process interface, using a
 * struct layout chosen for the debugger's own architecture. GetContextProcessor picks the 64-bit
 * layout on X64, the WOW64 layout on X86 and a disabled processor elsewhere. GetThreadContext
 * builds a buffer carrying the requested flags, lets the runtime fill it and reinterprets the
 * bytes as the context struct. SetThreadContext serializes a struct the same way and hands it
 * back. A context is written back with the processor that read it, since writing casts it to that
 * processor's struct type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.Breakpoints.DataBreakpoints;
using Mono.Debugging.Win32.ThreadContexts.WOW64;
using Mono.Debugging.Win32.ThreadContexts.X64;

namespace Mono.Debugging.Win32.ThreadContexts
{
  /// <summary>
  /// CONTEXT_ALL is the OR of the five groups above: 0x1 | 0x2 | 0x4 | 0x8 | 0x10 = 0x1F.
  /// </summary>
  [Flags]
  public enum ContextFlagsMask : uint
  {
    CONTEXT_CONTROL = 0x1,
    CONTEXT_INTEGER = 0x2,
    CONTEXT_SEGMENTS = 0x4,
    CONTEXT_FLOATING_POINT = 0x8,
    CONTEXT_DEBUG_REGISTERS = 0x10,
    CONTEXT_ALL = 0x1F
  }

  public interface IContext
  {
    ulong GetDr6();
    ulong GetDr7();
    ulong GetIp();
    uint GetContextFlags();
    ulong GetSp();
    ulong GetFp();
    bool GetSingleStep();
    void SetSp(ulong value);
    void SetDr0(ulong value);
    void SetDr1(ulong value);
    void SetDr2(ulong value);
    void SetDr3(ulong value);
    void SetDr7(ulong value);
    void SetContextFlags(ContextFlagsMask flags);
    void SetIp(ulong value);
  }

  public interface ICorContextProcessor
  {
    void SetThreadContext(IContext context, uint threadId, ICorDebugProcess process);
    /// <summary>
    /// By default this requests the control, integer and debug-register groups; the floating-point
    /// and segment groups are not requested.
    /// </summary>
    IContext GetThreadContext(uint threadId, ICorDebugProcess process,
      ContextFlagsMask mask = ContextFlagsMask.CONTEXT_CONTROL | ContextFlagsMask.CONTEXT_INTEGER | ContextFlagsMask.CONTEXT_DEBUG_REGISTERS);
    IContext GetThreadContext(ICorDebugChain chain, ContextFlagsMask mask);
    IContext GetThreadContext(ICorDebugStackWalk stackWalk, ContextFlagsMask mask);
    bool CanSetDataBreakpoints { get; }
    int MaxDataBreakpointsCount { get; }
    uint MaxMonitoringMemorySize { get; }
    ulong GetDr6(IntPtr contextPtr);
    void SetDataBreakpoint(int index, ulong address, uint memorySize, IList<ICorDebugThread> threads, ICorDebugProcess corDebugProcess);
    void SetDataBreakpoint(int index, ulong address, uint memorySize, ICorDebugThread thread, ICorDebugProcess corDebugProcess);
    void RemoveDataBreakpoint(int index, CorDataBreakpoint dataBreakpoint, IList<ICorDebugThread> threads, ICorDebugProcess corDebugProcess);
  }

  public static class ContextProcessors
  {
    public static ICorContextProcessor GetContextProcessor() => RuntimeInformation.ProcessArchitecture switch
    {
      Architecture.X64 => new CorContextProcessor<Context64>(),
      Architecture.X86 => new CorContextProcessor<ContextWOW64>(),
      _ => new DisabledContextProcessor()
    };
  }

  public static class ContextProcessorUtils
  {
    /// <summary>
    /// True only for the X64 processor; the WOW64 and disabled processors both count as not 64-bit.
    /// </summary>
    public static bool Is64Bit(ICorContextProcessor processor) => processor is CorContextProcessor<Context64>;
  }

  public partial class CorContextProcessor<TContext>
  {
    public IContext GetThreadContext(uint threadId, ICorDebugProcess process,
      ContextFlagsMask flags = ContextFlagsMask.CONTEXT_CONTROL | ContextFlagsMask.CONTEXT_INTEGER | ContextFlagsMask.CONTEXT_DEBUG_REGISTERS)
    {
      var buffer = GetContextAsByteArray(flags);
      // A negative HRESULT is a failure and is rethrown as a COMException carrying that code.
      var hr = process.GetThreadContext(threadId, (uint) buffer.Length, buffer);
      if (hr < 0)
        throw new COMException($"Could not get context of thread {threadId}", hr);
      // Reads the struct from the start of the buffer; any bytes past the struct's size are
      // ignored.
      return MemoryMarshal.Read<TContext>(buffer);
    }

    public void SetThreadContext(IContext context, uint threadId, ICorDebugProcess process)
    {
      // The cast throws when the context came from a processor with a different layout.
      var value = (TContext) context;
      // Unlike the read buffer, the write buffer is exactly the struct's size and does not pass
      // through AlignBy16.
      var buffer = new byte[Marshal.SizeOf<TContext>()];
      MemoryMarshal.Write(buffer, in value);
      var hr = process.SetThreadContext(threadId, (uint) buffer.Length, buffer);
      if (hr < 0)
        throw new COMException($"Could not set context of thread {threadId}", hr);
    }

    // The buffer carries the requested flags, since the runtime fills only the groups they name.
    private static byte[] GetContextAsByteArray(ContextFlagsMask flags)
    {
      var context = new TContext();
      context.SetContextFlags(flags);
      // The size passes through AlignBy16 before allocation, so this buffer can be longer than the
      // struct.
      var buffer = new byte[AlignBy16(Marshal.SizeOf<TContext>())];
      MemoryMarshal.Write(buffer, in context);
      return buffer;
    }
  }
}
