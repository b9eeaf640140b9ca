/*
 * Wraps an ICorDebugNativeFrame, reports itself as NativeFrame and exposes the native instruction
 * pointer; equality and hashing follow the wrapped COM frame, so two wrappers over one frame
 * compare equal.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.DebuggerOptions;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugFrameEx;

namespace Mono.Debugging.Win32.Frames
{
  internal sealed class CorNativeFrame : CorFrameBase, ICorNativeFrame
  {
    private readonly ICorDebugNativeFrame myFrame;
    
    public CorNativeFrame(DebugKind kind, ICorDebugNativeFrame frame)
    : base(kind, frame)
    {
      myFrame = frame;
    }

    public uint GetIP()
    {
      myFrame.GetIP(out var ip);
      return ip;
    }

    public override bool Equals(object obj)
    {
      return obj is CorNativeFrame rhs && Equals(rhs);
    }

    private bool Equals(CorNativeFrame other)
    {
      // The class is sealed, so once other is a CorNativeFrame the type check always holds and
      // only the wrapped frames decide.
      return GetType() == other.GetType() && Equals(myFrame, other.myFrame);
    }

    public override int GetHashCode()
    {
      return myFrame != null ? myFrame.GetHashCode() : 0;
    }

    public override CorFrameType GetFrameType()
    {
      return CorFrameType.NativeFrame;
    }

    public override bool Equals(ICorFrame other)
    {
      return other is CorNativeFrame rhs && Equals(rhs);
    }
  }
}
