/*
 * Maps metadata types back to runtime types of the debuggee for one session. GetReifiedType pairs
 * a metadata type with the runtime type that ToCorType builds. ToCorType loads the class from its
 * module in the given app domain and builds its generic arguments by recursion. KnownTypes is
 * built anew on each read.
 */
using System;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.TypeSystem.KnownTypes;

namespace Mono.Debugging.Win32.TypeSystem
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTypeUniverse : ITypeUniverse
  {
    private readonly CorDebuggerSession mySession;

    public CorTypeUniverse(CorDebuggerSession session) => mySession = session;

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServices { get; protected internal set; }

    public IKnownTypes KnownTypes => new CorKnownTypes(this, mySession);

    /// <summary>
    /// Only JetMetadataTypeLite carries the metadata type ToCorType needs; any other lite type
    /// passes null, and ToCorType then throws NotSupportedException.
    /// </summary>
    public IReifiedType GetReifiedType(ulong appDomainId, IMetadataTypeLite type) =>
      new CorReifiedType(ToCorType(appDomainId, (type as JetMetadataTypeLite)?.MetadataType), type);

    /// <summary>
    /// Only class types are handled. The module is the first one in the app domain whose metadata
    /// assembly equals the type's assembly; an unknown app domain or a missing module throws
    /// InvalidOperationException. For Dictionary&lt;string, Foo&gt;, string and Foo are converted
    /// first by two recursive calls, and then the class is parameterized as ELEMENT_TYPE_CLASS with
    /// both results.
    /// </summary>
    private ICorDebugType ToCorType(ulong appDomainId, IMetadataType type)
    {
      if (type is not IMetadataClassType classType)
        throw new NotSupportedException($"No runtime type for {type?.FullName}");
      var info = classType.Type;
      var module = mySession.AppDomainsManager.GetAppDomainInfoById(appDomainId)?.GetAllModules()
                     .FirstOrDefault(m => Equals(m.Metadata?.MetadataAssembly, info.Assembly))
                   ?? throw new InvalidOperationException($"The module of {info.FullName} is not loaded in app domain {appDomainId}");
      HResultsEx.AssertSucceeded(module.Module.GetClassFromToken(info.Token.Value, out var cls), "module.GetClassFromToken");
      var arguments = classType.Arguments.Select(a => ToCorType(appDomainId, a)).ToArray();
      return cls.GetParameterizedType(info.IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS, arguments);
    }
  }
}
