/*
 * Builds the set of namespaces to import when compiling an expression at a frame. It starts from
 * the namespace of the method's owning type and adds the import targets from the method's symbols
 * and the namespaces set in the options. The result is then cut down to the extension-method
 * namespaces known for the frame's app domain. When the method has no symbol info, only the owner
 * namespace is returned, without that filter.
 */
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Win32.CallStacks;
using SymbolsSourceType = Debugger.Common.SymbolsSourceType;

namespace Mono.Debugging.Win32.Evaluation.NewGen.Compilation
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorImportedNamespacesProvider : IImportedNamespacesProvider
  {
    public IReadOnlyCollection<string> GetImports(IStackFrame frame, IEvaluationOptions options)
    {
      var namespaces = new HashSet<string>();
      var function = frame.CorILFrame()?.GetFunction();
      // A frame without a Cor IL function gives an empty read-only list.
      if (function == null)
        return EmptyList<string>.ReadOnly;

      var session = (CorDebuggerSession)frame.DebuggerSession;
      var methodTypeNamespace = CorMetadataUtil.GetMethodInfo(function, session)?.OwnerType?.Type.NamespaceName;
      // Null or empty namespaces, such as types in the global namespace, are not added.
      if (methodTypeNamespace != null && !methodTypeNamespace.IsEmpty()) 
        namespaces.Add(methodTypeNamespace);
      
      var module = function.GetModule();
      var moduleSymbols = session.GetModuleSymbols(module);
      var managedSymbolMethod = CorSymbolUtil.GetSymbolMethod(moduleSymbols, function, SymbolsSourceType.Native);
      if (managedSymbolMethod == null)
        return namespaces.ToArray();
      
      var contributedManagedSymbolMethodNamespaceImports = managedSymbolMethod.GetImports()
        .SelectNotNull(x => x.TargetNamespace);
      namespaces.AddRange(contributedManagedSymbolMethodNamespaceImports);
      var appDomain = function.GetModule().GetAssembly().GetAppDomain();
      var namespacesForAppDomain = session.MetadataStorage.GetExtensionMethodNamespacesForAppDomain(appDomain);
      namespaces.UnionWith(options.NamespaceImports);
      // Only namespaces also found in the app domain's set survive, including the owner namespace.
      // Example: owner "A.B", imports {"System.Linq"}, options {"X"}, app domain set
      // {"System.Linq","X"} gives {"System.Linq","X"}.
      namespaces.IntersectWith(namespacesForAppDomain);
      return namespaces.ToArray();
    }
  }
}
