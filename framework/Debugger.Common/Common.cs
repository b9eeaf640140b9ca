using System;
using System.Collections.Concurrent;
using System.IO;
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
  // Maps a document url from the symbols to a file of the user.
  public interface ISymbolToUserPathResolver
  {
  }

  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class PathResolutionManager
  {
  }
}

namespace Debugger.Common.Utils
{
  public class FileExistenceCache
  {
    private readonly ConcurrentDictionary<string, bool> myCache = new();
    public bool Exists(string path) => path != null && myCache.GetOrAdd(path, File.Exists);
  }
}
