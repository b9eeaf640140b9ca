/*
 * Wraps an ICorDebugInternalFrame, reports itself as InternalFrame and exposes the runtime's
 * internal frame kind; equality and hashing follow the wrapped COM frame.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.DebuggerOptions;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugFrameEx;

namespace Mono.Debugging.Win32.Frames
{
  internal sealed class CorInternalFrame : CorFrameBase, ICorInternalFrame
  {
    private readonly ICorDebugInternalFrame myFrame;
    
    public CorInternalFrame(DebugKind kind, ICorDebugInternalFrame frame)
      : base(kind, frame)
    {
      myFrame = frame;
    }

    public CorDebugInternalFrameType GetInternalFrameType()
    {
      myFrame.GetFrameType(out var result);
      return result;
    }

    public override bool Equals(object obj)
    {
      return obj is CorInternalFrame rhs && Equals(rhs);
    }

    private bool Equals(CorInternalFrame other)
    {
      return GetType() == other.GetType() && Equals(myFrame, other.myFrame);
    }

    public override int GetHashCode()
    {
      return myFrame != null ? myFrame.GetHashCode() : 0;
    }

    public override CorFrameType GetFrameType()
    {
      return CorFrameType.InternalFrame;
    }

    public override bool Equals(ICorFrame other)
    {
      // This overload calls Equals on the other frame's wrapped object; since the class is sealed,
      // the type check in the private overload would add nothing once rhs is a CorInternalFrame.
      return other is CorInternalFrame rhs && rhs.myFrame.Equals(myFrame);
    }
  }
}
