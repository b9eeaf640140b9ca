/*
 * Connects the CorDebug session to the debugger's metadata model through components registered for
 * CorDebuggerType. They turn a reified type into its metadata type, find the method running in a
 * stack frame, list the imports visible from that method, and collect corlib namespace names. Each
 * stack frame is resolved from its function's token and module, via module info from the app
 * domains manager. That module info's metadata and symbols may each be absent, and a missing piece
 * yields null or an empty set rather than an exception.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Tools;
using Mono.Debugging.Tools.Impl;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.MixedMode;

namespace Mono.Debugging.Win32.Metadata
{
  /// <summary>
  /// Provides metadata of the managed program.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDebuggerMetadataBinder : IDebuggerMetadataBinder<IMetadataType>
  {
    private readonly CorDebuggerSession mySession;

    public CorDebuggerMetadataBinder(CorDebuggerSession session)
    {
      mySession = session;
    }

    public IMetadataType ToMetadataType(IStackFrame stackFrame, IReifiedType type)
    {
      // The cast assumes the reified type carries a JetMetadataTypeLite; any other implementation
      // throws InvalidCastException. The reader type it wraps is what gets returned.
      var corType = (JetMetadataTypeLite) type.MetadataType;
      return corType.MetadataType;
    }
  }

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorMetadataTools : MetadataTools
  {
  }

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeMetadataTools : IRuntimeMetadataTools<IMetadataMethod>
  {
    private readonly CorAppDomainsManager myAppDomainsManager;

    private readonly IModuleMetadataStorage myMetadataStorage;

    [NotNull]
    private readonly CorDebuggerSession myDebuggerSession;

    public CorRuntimeMetadataTools([NotNull] CorAppDomainsManager appDomainsManager,
      [NotNull] IModuleMetadataStorage metadataStorage, [NotNull] CorDebuggerSession debuggerSession)
    {
      myAppDomainsManager = appDomainsManager;
      myMetadataStorage = metadataStorage;
      myDebuggerSession = debuggerSession;
    }

    public IMetadataMethod GetCurrentMetadataMethod(IStackFrame stackFrame)
    {
      var function = stackFrame.GetFunction();
      var token = function.GetToken();
      var module = function.GetModule();

      var assembly = myDebuggerSession.AppDomainsManager
        .GetOrCreateModuleInfo(module).Metadata?.MetadataAssembly?.Internals;

      // The token is cast to a MetadataToken; a null at any step of the chain (no metadata, no
      // assembly, unknown token) makes the result null.
      return assembly?.GetMethodFromToken((MetadataToken) token)?.Method;
    }

    public ISet<Debugger.Common.ManagedSymbols.IManagedImport> GetAvailableImports(IStackFrame stackFrame)
    {
      var token = StackFrameEx.GetFunction(stackFrame).GetToken();
      var module = StackFrameEx.GetFunction(stackFrame).GetModule();

      var moduleInfo = myAppDomainsManager.GetOrCreateModuleInfo(module);
      var symbolsMethod = moduleInfo.Symbols?.GetMethod(token);
      // Without symbols for the module, or for this method token, no imports can be known, so an
      // empty set is returned.
      if (symbolsMethod == null)
        return EmptySet<Debugger.Common.ManagedSymbols.IManagedImport>.Instance;

      var assembly = moduleInfo.Metadata?.MetadataAssembly?.Internals;
      // Without assembly metadata the imports recorded in the symbols are returned as they are;
      // otherwise the assembly is handed to the symbols method to work them out.
      if (assembly == null)
        return symbolsMethod.GetImports();

      return symbolsMethod.GetAvailableImports(assembly);
    }

    public ISet<string> GetNamespacesFromCorLib(IStackFrame stackFrame)
    {
      var corLibDebuggerModule = myAppDomainsManager.GetCorLibModule();

      if (corLibDebuggerModule == null)
        return EmptySet<string>.Instance;

      var assembly = corLibDebuggerModule.Metadata?.MetadataAssembly;
      // Namespace names of every corlib type go into a set, so a namespace shared by many types
      // appears once; missing metadata gives an empty set.
      return assembly?.GetTypes().Select(x => x.NamespaceName).ToSet() ?? EmptySet<string>.Instance;
    }
  }
}
