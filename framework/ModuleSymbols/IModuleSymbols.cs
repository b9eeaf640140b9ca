/*
 * Declares what a loaded module's symbol data offers. It finds a method by metadata token, with an
 * optional source kind and an allowNearest switch that defaults to true, and may return null. It
 * also lists the module's source documents.
 */
using System.Collections.Generic;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;

namespace Mono.Debugging.ModuleSymbols
{
  public interface IModuleSymbols
  {
    [CanBeNull] IManagedSymbolMethod GetMethod(uint token, SymbolsSourceType sourceType = SymbolsSourceType.Default, bool allowNearest = true);
    bool DecompiledSourcesEnabled();
    IReadOnlyList<IManagedDocument> Documents { get; }
  }
}
