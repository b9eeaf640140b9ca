using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Collections.Viewable;
using JetBrains.Core;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;

namespace Debugger.Common
{
  // Source ranges of the expressions on a line (used to show smart step into targets).
  public interface IExpressionRangeProvider
  {
  }

  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class ExpressionRangeProvider : IExpressionRangeProvider, ITypeDebugInfoProvider
  {
  }
}

namespace Debugger.Common.PathResolution
{
  // Maps a document url from the symbols to a file of the user; higher Priority asks first.
  public interface ISymbolToUserPathResolver
  {
    int Priority { get; }
    ISignal<Unit> Changed { get; }
    string TryResolve(ISymbolUrl url);
  }

  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class PathResolutionManager
  {
    private readonly ISymbolToUserPathResolver[] myResolvers;

    public PathResolutionManager(IEnumerable<ISymbolToUserPathResolver> resolvers) =>
      myResolvers = resolvers.OrderByDescending(r => r.Priority).ToArray();

    public string Resolve(ISymbolUrl url) =>
      myResolvers.Select(r => r.TryResolve(url)).FirstOrDefault(p => p != null) ?? url.OriginUrl;
  }
}

namespace Debugger.Common.Utils
{
  public class FileExistenceCache
  {
    private readonly ConcurrentDictionary<string, bool> myCache = new();
    public bool Exists(string path) => path != null && myCache.GetOrAdd(path, File.Exists);
    public void Clear() => myCache.Clear();
  }
}
