/*
 * Types used when compiling expressions: provider contracts, a provider that gives the compiler no
 * aliases, and records of what compiling in a method or type context needs. The method record
 * keeps the module metadata, method token, IL offset, local signature token and symbol method as
 * properties.
 */
using System.Collections.Generic;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.ModuleSymbols;

namespace Mono.Debugging.Evaluation.NewGen.Compilation
{
  public interface ICompilationInfoProvider
  {
  }

  public interface IImportedNamespacesProvider
  {
  }

  public interface IRoslynReferencesProvider;

  [DebuggerSessionComponent]
  public class RoslynReferencesProvider : IRoslynReferencesProvider;

  public interface ISyntheticInfoProvider<TValue>
  {
    IEnumerable<object> GetInfoForRoslynAliases(IStackFrame stackFrame);
  }

  // No aliases for the compiler, unless a back end registers its own.
  [DebuggerSessionComponent]
  public class SyntheticInfoProvider<TValue> : ISyntheticInfoProvider<TValue>
  {
    /// <summary>
    /// An empty collection, never null.
    /// </summary>
    public IEnumerable<object> GetInfoForRoslynAliases(IStackFrame stackFrame) => [];
  }

  public class MethodInfoForCompilation(ModuleMetadata moduleMetadata, int methodToken, int ilOffset, int localSignatureToken,
    IManagedSymbolMethod symbolMethod, IModuleSymbols symbolReader, SymbolsSourceType symbolsSourceType,
    IReadOnlyList<object> additionalCreatedObjects, int methodVersion)
  {
    public ModuleMetadata ModuleMetadata { get; } = moduleMetadata;
    public int MethodToken { get; } = methodToken;
    public int ILOffset { get; } = ilOffset;
    public int LocalSignatureToken { get; } = localSignatureToken;
    public IManagedSymbolMethod SymbolMethod { get; } = symbolMethod;
  }

  public class TypeInfoForCompilation(ModuleMetadata moduleMetadata, int typeToken)
  {
  }
}
