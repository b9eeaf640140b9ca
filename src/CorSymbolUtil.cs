/*
 * Finds the symbol-side method for an ICorDebugFunction by reading its metadata token and looking
 * that token up in the module's symbols.
 */
using Mono.Debugging.ModuleSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;

namespace Mono.Debugging.Win32
{
  public static class CorSymbolUtil
  {
    [CanBeNull]
    public static Debugger.Common.ManagedSymbols.IManagedSymbolMethod GetSymbolMethod([CanBeNull] this IModuleSymbols moduleSymbols, ICorDebugFunction func, Debugger.Common.SymbolsSourceType symbolsSourceType)
    {
      // A null moduleSymbols yields null, while a failing GetToken result goes to AssertSucceeded.
      if (moduleSymbols == null)
      {
        return null;
      }
      HResultsEx.AssertSucceeded(func.GetToken(out var mdMethodDef), "func.GetToken(&mdMethodDef)");
      return moduleSymbols.GetMethod(mdMethodDef, symbolsSourceType, false);
    }
  }
}
