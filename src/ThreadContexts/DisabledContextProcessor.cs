/*
 * Stands in as the context processor on architectures without thread-context access. Its
 * properties report no data-breakpoint support, zero slots and zero monitorable bytes. Every
 * method throws NotSupportedException, so callers that check CanSetDataBreakpoints first avoid the
 * exceptions.
 */
using System;
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.Breakpoints.DataBreakpoints;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.ThreadContexts
{
  /// <summary>
  /// Context processor for architectures without support for thread contexts and data breakpoints.
  /// </summary>
  public class DisabledContextProcessor : ICorContextProcessor
  {
    /// <summary>
    /// Throws at once, whatever the arguments are, even a null context.
    /// </summary>
    public void SetThreadContext(IContext context, uint threadId, ICorDebugProcess process)
    {
      throw new NotSupportedException("This architecture doesn't support setting thread context");
    }

    /// <summary>
    /// The default flags are never used, because the call throws before reading them.
    /// </summary>
    public IContext GetThreadContext(
        uint threadId,
        ICorDebugProcess process,
        ContextFlagsMask flags = ContextFlagsMask.CONTEXT_CONTROL | ContextFlagsMask.CONTEXT_INTEGER | ContextFlagsMask.CONTEXT_DEBUG_REGISTERS)
    {
      throw new NotSupportedException("This architecture doesn't support getting thread context");
    }

    public IContext GetThreadContext(ICorDebugChain chain, ContextFlagsMask flags)
    {
      throw new NotSupportedException("This architecture doesn't support getting thread context");
    }

    public IContext GetThreadContext(ICorDebugStackWalk chain, ContextFlagsMask flags)
    {
      throw new NotSupportedException("This architecture doesn't support getting thread context");
    }

    /// <summary>
    /// Zero slots and zero bytes mean no breakpoint index or size can ever be in range.
    /// </summary>
    public bool CanSetDataBreakpoints => false;

    public int MaxDataBreakpointsCount => 0;

    public uint MaxMonitoringMemorySize => 0;

    public ulong GetDr6(IntPtr contextPtr)
    {
      throw new NotSupportedException("This architecture doesn't support data breakpoints");
    }

    public void SetDataBreakpoint(
      int index,
      ulong address,
      uint memorySize,
      IList<ICorDebugThread> threads,
      ICorDebugProcess corDebugProcess)
    {
      throw new NotSupportedException("This architecture doesn't support data breakpoints");
    }

    public void SetDataBreakpoint(
      int index,
      ulong address,
      uint memorySize,
      ICorDebugThread thread,
      ICorDebugProcess corDebugProcess)
    {
      throw new NotSupportedException("This architecture doesn't support data breakpoints");
    }

    /// <summary>
    /// Removal throws as well, so no breakpoint can be cleared through this processor.
    /// </summary>
    public void RemoveDataBreakpoint(int index, CorDataBreakpoint dataBreakpoint, IList<ICorDebugThread> threads, ICorDebugProcess corDebugProcess)
    {
      throw new NotSupportedException("This architecture doesn't support data breakpoints");
    }
  }
}
