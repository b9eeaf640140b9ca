/*
 * A session component for the Cor debugger type that adds nothing to the native frame-values base.
 * It only keeps the session it was constructed with.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Win32.Frames;
using JetBrains.Util;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorNativeFrameValuesProvider : NativeFrameValuesProvider<ICorFrame, ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorNativeFrameValuesProvider(CorDebuggerSession session, ILogger logger) : base(logger)
    {
      mySession = session;
    }
  }
}
