/*
 * Provides frame values for Cor debugger sessions through the generic base provider, but only for
 * frames the base accepts whose underlying frame is an IL frame.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Win32.Frames;
using JetBrains.Util;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorStackFrameValuesProvider : GenericFrameValuesProvider<ICorFrame, ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorStackFrameValuesProvider(CorDebuggerSession session, ILogger logger) : base(logger)
    {
      mySession = session;
    }

    public override bool IsApplicable(IStackFrame<ICorFrame> frame) => 
      base.IsApplicable(frame) && frame.Frame is ICorIlFrame;
  }
}
