/*
 * Classifies frames and assemblies as user code or external code. Both routes look up a loaded
 * module's info, and Of then decides by whether symbols are loaded for that module. Unknown is
 * returned when no module can be found.
 */
using System.Linq;
using System.Reflection.Metadata;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Utils
{
  // A frame is user code when its module has symbols.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorExternalCodeInfoProvider : ExternalCodeInfoProvider<ICorFrame, ICorDebugType>
  {
    private readonly CorDebuggerSession mySession;

    public CorExternalCodeInfoProvider(CorDebuggerSession session) => mySession = session;

    /// <summary>
    /// A null frame, a frame without a function, or a function without a module gives Unknown;
    /// otherwise the app domains manager fetches or creates the module info.
    /// </summary>
    public override ExternalCodeInfo GetFrameInfo(ICorFrame frame)
    {
      var module = frame?.GetFunctionSafe()?.GetModule();
      if (module == null)
        return ExternalCodeInfo.Unknown;
      return Of(mySession.AppDomainsManager.GetOrCreateModuleInfo(module));
    }

    // An assembly is judged as its loaded module is.
    public override ExternalCodeInfo GetExternalCodeInfoUsingAssembly(AssemblyNameInfo assemblyName) => assemblyName == null ? ExternalCodeInfo.Unknown
      : Of(mySession.AppDomainsManager.GetAllAppDomains().SelectMany(domain => domain.GetAllModules())
        .FirstOrDefault(info => info.Metadata?.MetadataAssembly.AssemblyName?.Name == assemblyName.Name));

    /// <summary>
    /// Module info without symbols means ExternalCode, and no module info at all means Unknown.
    /// </summary>
    private static ExternalCodeInfo Of(CorModuleInfo info) =>
      info == null ? ExternalCodeInfo.Unknown : info.Symbols != null ? ExternalCodeInfo.UserCode : ExternalCodeInfo.ExternalCode;
  }
}
