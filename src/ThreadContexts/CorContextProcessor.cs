/*
 * Programs hardware data breakpoints into thread contexts and reads thread contexts for stack
 * walking, generic over the context struct layout. Setting or removing a breakpoint reads a
 * thread's context with control, integer and debug-register flags. It then edits one of the
 * address registers Dr0–Dr3 and that slot's Dr7 control bits, and writes the context back through
 * SetThreadContext. Errors are logged and swallowed per thread, so one failing thread does not
 * stop the rest. The other GetThreadContext overloads fill a byte buffer through the CorDebug API
 * and marshal it into TContext.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Backend.Memory;
using Mono.Debugging.Win32.Breakpoints.DataBreakpoints;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.ThreadContexts
{
  public partial class CorContextProcessor<TContext> : ICorContextProcessor where TContext : unmanaged, IContext
  {
    public bool CanSetDataBreakpoints => true;

    /// <summary>
    /// Four matches the four address registers, Dr0 through Dr3, and the switch below rejects any
    /// other index.
    /// </summary>
    public int MaxDataBreakpointsCount => 4;

    /// <summary>
    /// Eight bytes is the largest length accepted by the size switch below.
    /// </summary>
    public uint MaxMonitoringMemorySize => 8;

    public ulong GetDr6(IntPtr contextPtr)
    {
      // The native context is copied into a managed struct, so the pointer must reference at least
      // as many bytes as TContext occupies.
      TContext context = Marshal.PtrToStructure<TContext>(contextPtr);

      return context.GetDr6();
    }

    public void SetDataBreakpoint(
      int index,
      ulong address,
      uint memorySize,
      IList<ICorDebugThread> threads,
      ICorDebugProcess corDebugProcess)
    {
      foreach (ICorDebugThread thread in threads)
      {
        SetDataBreakpoint(index, address, memorySize, thread, corDebugProcess);
      }
    }

    public void SetDataBreakpoint(
      int index,
      ulong address,
      uint memorySize,
      ICorDebugThread thread,
      ICorDebugProcess corDebugProcess)
    {
      try
      {
        uint threadId = thread.GetThreadId();

        // The context is read fresh for each thread, so only this slot's bits change and the other
        // slots already set in Dr7 are kept.
        IContext uncastedThreadContext =
          GetThreadContext(threadId, corDebugProcess,
            ContextFlagsMask.CONTEXT_CONTROL | ContextFlagsMask.CONTEXT_INTEGER | ContextFlagsMask.CONTEXT_DEBUG_REGISTERS);

        if (uncastedThreadContext == null)
          return;

        var context = (TContext)uncastedThreadContext;

        switch (index)
        {
          case 0:
            context.SetDr0(address);
            break;

          case 1:
            context.SetDr1(address);
            break;

          case 2:
            context.SetDr2(address);
            break;

          case 3:
            context.SetDr3(address);
            break;

          default:
            throw new ArgumentException("index is out of range, expected value within range [0, 3]");
        }

        int sizeBitsToSet;
        // The LEN encodings are not in size order: 4 bytes is 0b11 and 8 bytes is 0b10, per the
        // x86 debug-register format. Any other size throws, and the catch below logs the
        // exception.
        switch (memorySize)
        {
          case 1: sizeBitsToSet = 0b00; break;
          case 2: sizeBitsToSet = 0b01; break;
          case 4: sizeBitsToSet = 0b11; break;
          case 8: sizeBitsToSet = 0b10; break;

          default:
            throw new ArgumentException($"Unknown size: {memorySize}");
        }

        // For slot n the condition field starts at bit 16+4n and LEN at 18+4n. Example: index 2
        // with size 4 sets bits 24–25 to 01 (break on write), bits 26–27 to 11, and bit 4.
        SetDr7Bits(ref context, 16 + index * 4, 2, 0b01); // set write-only
        SetDr7Bits(ref context, 18 + index * 4, 2, sizeBitsToSet); // set LENn
        SetDr7Bits(ref context, index * 2, 1, 0b1); // global breakpoint

        SetThreadContext(context, threadId, corDebugProcess);
      }
      catch (Exception exception)
      {
        // Any failure, including an invalid index or size, is logged and not rethrown, so the
        // caller gets no sign that the breakpoint was not set.
        myLogger.Error(exception);
      }
    }

    public void RemoveDataBreakpoint(
      int index,
      CorDataBreakpoint dataBreakpoint,
      IList<ICorDebugThread> threads,
      ICorDebugProcess corDebugProcess)
    {
      foreach (ICorDebugThread thread in threads)
      {
        try
        {
          uint threadId = thread.GetThreadId();

          IContext uncastedThreadContext =
            GetThreadContext(threadId, corDebugProcess,
              ContextFlagsMask.CONTEXT_CONTROL | ContextFlagsMask.CONTEXT_INTEGER | ContextFlagsMask.CONTEXT_DEBUG_REGISTERS);

          if (uncastedThreadContext == null)
            continue;

          var context = (TContext)uncastedThreadContext;

          switch (index)
          {
            case 0:
              context.SetDr0(0);
              break;

            case 1:
              context.SetDr1(0);
              break;

            case 2:
              context.SetDr2(0);
              break;

            case 3:
              context.SetDr3(0);
              break;

            default:
              throw new ArgumentException("index is out of range, expected value within range [0, 3]");
          }

          // Only this slot's address, condition, length and enable bits are cleared, so the other
          // three slots stay active.
          SetDr7Bits(ref context, 16 + index * 4, 2, 0); // set breakpoint condition
          SetDr7Bits(ref context, 18 + index * 4, 2, 0); // set LENn
          SetDr7Bits(ref context, index * 2, 1, 0); // disable breakpoint

          SetThreadContext(context, threadId, corDebugProcess);
        }
        catch (Exception exception)
        {
          // Each thread has its own try block, so a failure on one thread is logged and removal
          // goes on for the others.
          myLogger.Error(exception);
        }
      }
    }

    private static long AlignBy16(long value)
    {
      return (value + 0xf) & ~0xf;
    }

    public unsafe IContext GetThreadContext(
      ICorDebugChain chain,
      ContextFlagsMask flags)
    {
      var contextBuffer = GetContextAsByteArray(flags);

      ICorDebugRegisterSet registerSet;

      chain.GetRegisterSet(out registerSet).AssertSucceeded();

      // The register set fills the buffer up to its length. The struct is then copied out while
      // the buffer is pinned.
      registerSet.GetThreadContext((uint)contextBuffer.Length, contextBuffer).AssertSucceeded();

      fixed (byte* pointer = contextBuffer)
        return Marshal.PtrToStructure<TContext>((IntPtr)pointer);
    }

    public unsafe IContext GetThreadContext(ICorDebugStackWalk stackWalk, ContextFlagsMask flags)
    {
      uint contextSize = (uint)Marshal.SizeOf<TContext>();

      var contextBuffer = GetContextAsByteArray(flags);

      // The scratch context only converts the flags into the layout's own encoding, with its
      // architecture bit added. Its register data is never read.
      var context = new TContext();
      context.SetContextFlags(flags);

      // The size passed is the size of TContext, while the data is written into contextBuffer.
      stackWalk.GetContext(context.GetContextFlags(), contextSize, out _, contextBuffer)
        .AssertSucceeded();

      fixed (byte* pointer = contextBuffer)
        return Marshal.PtrToStructure<TContext>((IntPtr)pointer);
    }

    private static void SetDr7Bits(ref TContext context, int lowBit, int bits, int newValue)
    {
      // Example: bits=2 and lowBit=24 give mask 0b11, which clears bits 24–25 of Dr7 before
      // newValue is ORed in at bit 24. newValue is not masked, so it must fit in the given width.
      int mask = (1 << bits) - 1;
      context.SetDr7((context.GetDr7() & ~((ulong)mask << lowBit)) | ((ulong)newValue << lowBit));
    }

    /// <summary>
    /// Records the exceptions that the breakpoint methods swallow.
    /// </summary>
    private readonly ILogger myLogger = Logger.GetLogger<CorContextProcessor<TContext>>();
  }
}
