/*
 * Collects, for one app domain, the namespaces of all types in its loaded modules that carry the
 * compiler's extension attribute, read from each module's metadata assembly. Modules without
 * metadata are skipped. Each call builds a fresh set from scratch, so a namespace declared in
 * several types or modules appears once.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32
{
  public interface IModuleMetadataStorage
  {
    ISet<string> GetExtensionMethodNamespacesForAppDomain(ICorDebugAppDomain appDomain);
  }

  // Namespaces that declare extension methods, per app domain, read from the loaded modules' metadata.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class ModuleMetadataStorage : IModuleMetadataStorage
  {
    private readonly CorDebuggerSession mySession;

    public ModuleMetadataStorage(CorDebuggerSession session) => mySession = session;

    public ISet<string> GetExtensionMethodNamespacesForAppDomain(ICorDebugAppDomain appDomain) =>
      mySession.GetModules(appDomain)
        .Select(m => m.Metadata?.MetadataAssembly)
        .Where(a => a != null)
        .SelectMany(a => a.GetTypes())
        .Where(t => t.HasCustomAttribute("System.Runtime.CompilerServices.ExtensionAttribute"))
        .Select(t => t.NamespaceName)
        .ToHashSet();
  }
}
