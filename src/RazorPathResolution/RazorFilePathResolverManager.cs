using System.IO;
using JetBrains.Annotations;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32.RazorPathResolution
{
  public interface IRazorFilePathResolver
  {
    [CanBeNull] string ResolveFileFullPath(string path);
  }

  public interface IRazorFilePathResolverManager
  {
    IRazorFilePathResolver CompositeResolver { get; }
  }

  // Razor symbol documents name the source file itself; it resolves when it is on disk.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class RazorFilePathResolverManager : IRazorFilePathResolverManager, IRazorFilePathResolver
  {
    public IRazorFilePathResolver CompositeResolver => this;

    public string ResolveFileFullPath(string path) => File.Exists(path) ? Path.GetFullPath(path) : null;
  }
}
