/*
 * Tracks the app domains and modules the runtime has reported, keyed by domain id and by module
 * object. CorAppDomainsManager creates domain entries on demand and routes module lookups through
 * the owning domain. The domain creates each module entry at most once, under its own lock, and
 * remembers the first core library module it sees. A module's metadata and symbols are read from
 * its file path only when first requested. The Try and Get lookups never create entries; the
 * GetOrCreate methods do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.ModuleSymbols;

namespace Mono.Debugging.Win32.CorAppDomainsInfo
{
  public class CorModuleInfo : IModuleInfo
  {
    private readonly Lazy<ModuleMetadata> myMetadata;
    private readonly Lazy<IModuleSymbols> mySymbols;

    public CorModuleInfo(CorDebuggerSession session, CorAppDomainInfo appDomain, ICorDebugModule module)
    {
      AppDomain = appDomain;
      Module = module;
      Path = module.GetNameSafe();
      // Each module gets a lifetime nested in the session's, so it ends no later than the session
      // does.
      Lifetime = session.Lifetime.CreateNested().Lifetime;
      var fileName = System.IO.Path.GetFileName(Path);
      // The core library is recognized by file name alone, case-insensitively, under both the .NET
      // Core name and the .NET Framework name.
      IsCorLib = string.Equals(fileName, "System.Private.CoreLib.dll", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(fileName, "mscorlib.dll", StringComparison.OrdinalIgnoreCase);
      // Lazy defers reading the file until first use. When the path is not an existing file, both
      // metadata and symbols are null, and that null is cached.
      myMetadata = new Lazy<ModuleMetadata>(() => File.Exists(Path) ? new ModuleMetadata(MetadataAssembly.Load(Path)) : null);
      mySymbols = new Lazy<IModuleSymbols>(() => File.Exists(Path) ? session.SymbolReaderFactory.CreateModuleSymbols(Path) : null);
    }

    public ICorDebugModule Module { get; }
    public string Path { get; }
    public CorAppDomainInfo AppDomain { get; }
    IAppDomainInfo IModuleInfo.AppDomain => AppDomain;
    public ModuleMetadata Metadata => myMetadata.Value;
    public IModuleSymbols Symbols => mySymbols.Value;
    public bool IsCorLib { get; }
    public Lifetime Lifetime { get; }

    public override string ToString() => Path;
  }

  public class CorAppDomainInfo : IAppDomainInfo
  {
    private readonly List<CorModuleInfo> myModules = new();

    public CorAppDomainInfo(ICorDebugAppDomain appDomain)
    {
      AppDomain = appDomain;
      Id = appDomain.GetID();
    }

    public ICorDebugAppDomain AppDomain { get; }
    public ulong Id { get; }
    public CorModuleInfo CorLib { get; private set; }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while modules are being added.
    /// </summary>
    public IEnumerable<CorModuleInfo> GetAllModules()
    {
      lock (myModules)
        return myModules.ToArray();
    }

    /// <summary>
    /// Modules are matched with Equals on the runtime module object, and create runs under the
    /// lock, so two threads reporting the same module get the same entry. Only the first core
    /// library module is kept as CorLib.
    /// </summary>
    internal CorModuleInfo GetOrAdd(ICorDebugModule module, Func<CorModuleInfo> create)
    {
      lock (myModules)
      {
        var info = myModules.FirstOrDefault(m => Equals(m.Module, module));
        if (info == null)
        {
          myModules.Add(info = create());
          if (info.IsCorLib)
            CorLib ??= info;
        }
        return info;
      }
    }
  }

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAppDomainsManager : IAppDomainsManager
  {
    private readonly CorDebuggerSession mySession;
    private readonly Dictionary<ulong, CorAppDomainInfo> myAppDomains = new();

    public CorAppDomainsManager(CorDebuggerSession session) => mySession = session;

    public IEnumerable<CorAppDomainInfo> GetAllAppDomains()
    {
      lock (myAppDomains)
        return myAppDomains.Values.ToArray();
    }

    public CorAppDomainInfo GetOrCreateAppDomainInfo(ICorDebugAppDomain appDomain)
    {
      lock (myAppDomains)
      {
        // Entries are keyed by id, so another wrapper object for the same domain finds the
        // existing entry.
        var id = (ulong) appDomain.GetID();
        if (!myAppDomains.TryGetValue(id, out var info))
          myAppDomains[id] = info = new CorAppDomainInfo(appDomain);
        return info;
      }
    }

    /// <summary>
    /// Unlike GetOrCreateAppDomainInfo, this never adds a domain; a null or unknown domain gives
    /// null.
    /// </summary>
    public CorAppDomainInfo TryGetAppDomainInfo(ICorDebugAppDomain appDomain) =>
      appDomain == null ? null : GetAppDomainInfoById(appDomain.GetID());

    public CorAppDomainInfo GetAppDomainInfoById(ulong id)
    {
      lock (myAppDomains)
        return myAppDomains.GetValueOrDefault(id);
    }

    /// <summary>
    /// Also creates the domain entry if the module's domain has not been seen yet.
    /// </summary>
    public CorModuleInfo GetOrCreateModuleInfo(ICorDebugModule module)
    {
      var appDomain = GetOrCreateAppDomainInfo(module.GetAssembly().GetAppDomain());
      return appDomain.GetOrAdd(module, () => new CorModuleInfo(mySession, appDomain, module));
    }

    /// <summary>
    /// Lookup only: returns null when the module, its domain or its module entry is unknown. The
    /// search is linear over the domain's modules.
    /// </summary>
    public CorModuleInfo TryGetModuleInfo(ICorDebugModule module) =>
      module == null ? null : TryGetAppDomainInfo(module.GetAssembly().GetAppDomain())?.GetAllModules().FirstOrDefault(m => Equals(m.Module, module));

    /// <summary>
    /// Takes the first domain that has a core library, in dictionary order, which is not defined.
    /// </summary>
    public CorModuleInfo GetCorLibModule() => GetAllAppDomains().Select(d => d.CorLib).FirstOrDefault(m => m != null);

    /// <summary>
    /// Null when the domain is unknown, has no core library yet, or its core library file could not
    /// be read.
    /// </summary>
    public Version GetRuntimeVersion(ulong appDomainId) =>
      GetAppDomainInfoById(appDomainId)?.CorLib?.Metadata?.MetadataAssembly.AssemblyName?.Version;
  }

  public static class CorAppDomainsInfoUtil
  {
    public static CorModuleInfo GetCorLibModule(CorAppDomainInfo appDomainInfo) => appDomainInfo.CorLib;
  }

  public static class AppDomainsInfoUtil
  {
    public static IEnumerable<CorModuleInfo> GetAllCorLibModules(CorAppDomainsManager manager) =>
      manager.GetAllAppDomains().Select(d => d.CorLib).Where(m => m != null);
  }
}
