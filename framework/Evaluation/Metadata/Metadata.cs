/*
 * Metadata contracts for evaluation: a type that exposes its metadata, and per-frame tools giving
 * the frame's current method and the imports visible there.
 */
using System.Collections.Generic;
using Debugger.Common.ManagedSymbols;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Evaluation.Metadata
{
  public interface IReifiedType
  {
    IMetadataTypeLite MetadataType { get; }
  }

  public interface IDebuggerMetadataBinder<TType>
  {
  }

  public abstract class MetadataTools;

  public interface IRuntimeMetadataTools<TMethod>
  {
    TMethod GetCurrentMetadataMethod(IStackFrame stackFrame);
    ISet<IManagedImport> GetAvailableImports(IStackFrame stackFrame);
  }
}
