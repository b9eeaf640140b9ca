using System.Collections.Generic;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.ModuleSymbols;

namespace Mono.Debugging.Evaluation.NewGen.Compilation
{
  public interface ICompilationInfoProvider
  {
    MethodInfoForCompilation GetFrameInfo(IStackFrame stackFrame, IValueFetchOptions options);
    TypeInfoForCompilation GetTypeInfo(IStackFrame stackFrame, IMetadataTypeLite type);
  }

  public interface IImportedNamespacesProvider
  {
    IReadOnlyCollection<string> GetImports(IStackFrame frame, IEvaluationOptions options);
  }

  public interface IRoslynReferencesProvider;

  [DebuggerSessionComponent]
  public class RoslynReferencesProvider : IRoslynReferencesProvider;

  public interface ISyntheticInfoProvider<TValue>
  {
    IEnumerable<object> GetInfoForRoslynAliases(IStackFrame stackFrame);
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
    public IModuleSymbols SymbolReader { get; } = symbolReader;
    public SymbolsSourceType SymbolsSourceType { get; } = symbolsSourceType;
    public IReadOnlyList<object> AdditionalCreatedObjects { get; } = additionalCreatedObjects;
    public int MethodVersion { get; } = methodVersion;
  }

  public class TypeInfoForCompilation(ModuleMetadata moduleMetadata, int typeToken)
  {
    public ModuleMetadata ModuleMetadata { get; } = moduleMetadata;
    public int TypeToken { get; } = typeToken;
  }
}
