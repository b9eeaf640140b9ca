/*
 * Recognizes Razor sources by the origin path ending in .cshtml or .razor, ignoring case; a null
 * origin path gives false.
 */
using System;
using Debugger.Common.ManagedSymbols;

namespace Mono.Debugging.Win32.Utils
{
  public static class RazorPathResolverUtil
  {
    public static bool IsRazorFile(ISymbolUrl url) =>
      url.OriginUrl is { } path &&
      (path.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".razor", StringComparison.OrdinalIgnoreCase));
  }
}
