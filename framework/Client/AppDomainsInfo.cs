/*
 * Describes a loaded module by its app domain, metadata and symbols. An extension method reads the
 * module's DebuggableAttribute to tell whether the JIT optimizer is disabled.
 */
using System.Linq;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.ModuleSymbols;

namespace Mono.Debugging.Client.AppDomainsInfo
{
  public interface IAppDomainInfo
  {
    ulong Id { get; }
  }

  public class ModuleMetadata
  {
    public ModuleMetadata(IMetadataAssembly metadataAssembly) => MetadataAssembly = metadataAssembly;
    public IMetadataAssembly MetadataAssembly { get; }
  }

  public interface IModuleInfo
  {
    IAppDomainInfo AppDomain { get; }
    ModuleMetadata Metadata { get; }
    IModuleSymbols Symbols { get; }
  }

  public static class ModuleInfoEx
  {
    /// <summary>
    /// The bit of the DebuggingModes value that disables optimizations.
    /// </summary>
    private const int DisableOptimizations = 0x100;

    // From the assembly's DebuggableAttribute: true when the JIT optimizer is off; null when the attribute is missing.
    public static bool? IsRoslynCompiledAsDebugFriendly(this IModuleInfo module)
    {
      // A module with no metadata or no assembly gives null here, so it ends in the null result.
      var attribute = module.Metadata?.MetadataAssembly?.CustomAttributes
        .FirstOrDefault(a => a.AttributeTypeName == "System.Diagnostics.DebuggableAttribute");
      if (attribute == null || attribute.ConstructorArguments.Length == 0)
        return null;
      // The last constructor argument is the one read. For the two-bool constructor it is the
      // optimizer-disabled flag; for the modes constructor it is the int. Example: modes 0x102 has
      // bit 0x100 set, giving true; modes 0x2 gives false. Any other type gives null.
      var value = attribute.ConstructorArguments[^1].Value;
      return value switch
      {
        bool disableOptimizations => disableOptimizations,
        int modes => (modes & DisableOptimizations) != 0,
        _ => null
      };
    }
  }
}
