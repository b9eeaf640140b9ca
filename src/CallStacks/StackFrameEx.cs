/*
 * Extension methods that unwrap a generic stack frame into Cor debugger objects: the frame, its IL
 * form, app domain, thread, a new evaluation and module. Each uses a direct cast, so frames from
 * another debugger type throw InvalidCastException, while CorILFrame returns null for non-IL
 * frames.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Values;

namespace Mono.Debugging.Win32.CallStacks
{
  public static class StackFrameEx
  {
    [NotNull]
    public static ICorFrame CorFrame(this IStackFrame stackFrame) =>
      ((IStackFrame<ICorFrame>) stackFrame).Frame;

    [CanBeNull]
    public static ICorIlFrame CorILFrame(this IStackFrame stackFrame) =>
      stackFrame.CorFrame() as ICorIlFrame;

    /// <summary>
    /// Requires the frame's physical adapter to be a CorFramePhysicalAdapter.
    /// </summary>
    public static ICorDebugAppDomain GetCorAppDomain(this IStackFrame frame) =>
      ((CorFramePhysicalAdapter) frame.ToInternal().PhysicalAdapter).AppDomain;

    public static ICorThread GetCorThread(this IStackFrame stackFrame) =>
      ((IThread<ICorThread>) stackFrame.CallStack.Thread).Thread;

    /// <summary>
    /// Each call creates a new evaluation on the frame's thread.
    /// </summary>
    public static ICorDebugEval CreateEval(this IStackFrame stackFrame) =>
      stackFrame.GetCorThread().CorDebugThread.CreateEval();

    public static ICorDebugModule GetCorModule(this IStackFrame stackFrame) =>
      stackFrame.GetFunction().GetModule();

  }
}
