/*
 * Writes a register context sent by LLDB into a thread of the debuggee. The argument is decoded
 * through the session's context processor, logged, and applied to the thread by its id.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.UI.Interop;
using Mono.Debugging.Win32.ThreadContexts;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public class SetThreadContextCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.SetThreadContextType, bool>
  {
    private readonly CorDebuggerSession mySession;

    public SetThreadContextCommand(CorDebuggerSession session)
    {
      mySession = session;
    }

    /// <summary>
    /// Call this method only if you are sure that argument are supported
    /// </summary>
    public override bool Execute(DotnetDebuggerRequest.SetThreadContextType arg)
    {
      var context = arg.GetContext(mySession.CorContextProcessor);
      var threadId = arg.ThreadId;

      mySession.Logger.Trace(
        $"Set thread({arg.ThreadId}) context command ip: 0x{context.GetIp():X}, sp: 0x{context.GetSp():X}, fp: 0x{context.GetFp():X}, single step: {context.GetSingleStep()}");

      // The id is narrowed to uint for the call; true is returned on any path that does not throw.
      mySession.CorContextProcessor.SetThreadContext(context, (uint) threadId, mySession.CorProcess);
      return true;
    }
  }
}
