/*
 * Builds a CoreCLR session container and resolves its path converter. Against real temporary
 * files, it checks that a path to a .razor file resolves to itself while a .cs path in the same
 * folder gives null.
 */
using System.IO;
using Autofac;
using Debugger.Common.ManagedSymbols;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32;
using Xunit;

namespace Tests
{
  public class J24_RazorPathTests
  {
    private sealed record Url(string OriginUrl) : ISymbolUrl;

    [Fact]
    public void J24_RazorUrlResolvesOtherUrlGivesNull()
    {
      using var lifetime = new LifetimeDefinition();
      var converter = DebuggerSessionContainer.Build(GenericCoreClrDebuggerType.Instance, lifetime.Lifetime,
        Logger.GetLogger("Tests")).Resolve<CorDebugPathConverter>();
      var dir = Directory.CreateTempSubdirectory().FullName;
      try
      {
        File.WriteAllText(Path.Combine(dir, "Index.razor"), "<h1>Hi</h1>");
        // The .cs file exists too, so its null result can't come from a missing file.
        File.WriteAllText(Path.Combine(dir, "Index.cs"), "class Index {}");
        var razor = Path.Combine(dir, "Index.razor");
        Assert.Equal(razor, converter.TryResolve(new Url(razor)));
        Assert.Null(converter.TryResolve(new Url(Path.Combine(dir, "Index.cs"))));
      }
      finally
      {
        // Removes the folder and both files even when an assertion fails.
        Directory.Delete(dir, true);
      }
    }
  }
}
