using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Utils
{
  // A frame is user code when its module has symbols.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorExternalCodeInfoProvider : ExternalCodeInfoProvider<ICorFrame, ICorDebugType>
  {
    private readonly CorDebuggerSession mySession;

    public CorExternalCodeInfoProvider(CorDebuggerSession session) => mySession = session;

    public override ExternalCodeInfo GetFrameInfo(ICorFrame frame)
    {
      var module = frame?.GetFunctionSafe()?.GetModule();
      if (module == null)
        return ExternalCodeInfo.Unknown;
      return mySession.AppDomainsManager.GetOrCreateModuleInfo(module).Symbols != null
        ? ExternalCodeInfo.UserCode
        : ExternalCodeInfo.ExternalCode;
    }
  }
}
