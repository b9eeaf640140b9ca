/*
 * Extension helpers that reach the ICorDebug objects behind a call-stack frame by casting; a frame
 * of another kind throws InvalidCastException.
 */
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32
{
  using Mono.Debugging.Backend.CallStacks;
  using Mono.Debugging.Client.CallStacks;
  using Mono.Debugging.Win32.Frames;
  using Mono.Debugging.Win32.Values;

  public static class StackFrameEx
  {
    public static ICorDebugEval CreateEval(this IStackFrame<ICorFrame> stackFrame)
    {
      // The eval is created on the thread that owns the frame.
      var corFrameAdapter = (CorFramePhysicalAdapter) stackFrame.ToInternal().PhysicalAdapter;

      return corFrameAdapter.Thread.CreateEval();
    }

    public static ICorDebugFunction GetFunction(this IStackFrame stackFrame)
    {
      var corFrame = (IStackFrame<ICorFrame>) stackFrame;

      return corFrame.Frame.GetFunction();
    }
  }
}
