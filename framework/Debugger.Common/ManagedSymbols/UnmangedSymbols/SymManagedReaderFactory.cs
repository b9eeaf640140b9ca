/*
 * Creates Portable PDB symbols only while the lifetime is alive and the file existence cache
 * reports the module file present; otherwise it returns null.
 */
using Debugger.Common.PathResolution;
using Debugger.Common.Utils;
using JetBrains.Lifetimes;
using Mono.Debugging.Client;
using Mono.Debugging.ModuleSymbols;

namespace Debugger.Common.ManagedSymbols.UnmangedSymbols
{
  public class SymManagedReaderFactory(Lifetime lifetime, PdbSearcher pdbSearcher, PathResolutionManager pathResolutionManager,
    FileExistenceCache fileExistenceCache) : PortablePdbSymbolReaderFactory(pdbSearcher)
  {
    public override IModuleSymbols CreateModuleSymbols(string modulePath) =>
      lifetime.IsAlive && fileExistenceCache.Exists(modulePath) ? base.CreateModuleSymbols(modulePath) : null;
  }
}
