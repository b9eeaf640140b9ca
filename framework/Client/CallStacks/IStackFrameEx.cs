/*
 * Casts a public stack frame to the back end's internal frame; a frame of another kind throws
 * InvalidCastException.
 */
using Mono.Debugging.Backend.CallStacks;

namespace Mono.Debugging.Client.CallStacks
{
  public static class IStackFrameEx
  {
    public static IStackFrameInternal ToInternal(this IStackFrame frame) => (IStackFrameInternal) frame;
  }
}
