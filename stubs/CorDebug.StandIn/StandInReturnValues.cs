// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): the value a call returned, kept by the
// calling frame while it stands right after the call (ICorDebugILFrame3).
using JetBrains.Debugger.CorApi.ComInterop;

namespace CorDebug.StandIn
{
  public sealed partial class StandInFrame : ICorDebugILFrame3
  {
    private uint myCallOffset, myAfterCall;
    private ICorDebugValue myReturned;

    // Driver: the value this frame's method returns when it returns.
    public ICorDebugValue ReturnValue { get; set; }

    internal void Returned(uint callOffset, ICorDebugValue value)
    {
      myCallOffset = callOffset;
      myAfterCall = Offset;
      myReturned = value;
    }

    public int GetReturnValueForILOffset(uint offset, out ICorDebugValue value)
    {
      value = offset == myCallOffset && Offset == myAfterCall ? myReturned : null;
      return value == null ? StandInRuntime.E_INVALIDARG : 0;
    }
  }
}
