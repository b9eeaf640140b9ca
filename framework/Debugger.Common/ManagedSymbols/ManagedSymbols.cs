/*
 * Interfaces over a module's managed symbols: documents, sequence points, locals, imports and
 * async stepping data for each method. Also a document lookup by file path, and helpers for method
 * ranges and file comparison.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Debugger.Common.Ranges;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.ModuleSymbols;

namespace Debugger.Common.ManagedSymbols
{
  public enum DebugDataOrigin { None, EmbeddedSource, SourceLink, Decompiled }

  public interface ISymbolUrl
  {
    string OriginUrl { get; }
  }

  public interface IManagedSymbolUrl : ISymbolUrl
  {
    bool Exists();
  }

  public interface IManagedDocument
  {
    IManagedSymbolUrl Url { get; }
    DebugDataOrigin Origin { get; }
  }

  public interface IManagedSequencePoint
  {
    IManagedDocument Document { get; }
    int Offset { get; }
    int StartLine { get; }
    int StartColumn { get; }
    int EndLine { get; }
    int EndColumn { get; }
    bool IsHidden { get; }
  }

  public interface IManagedLocalVariable
  {
    string Name { get; }
    int Index { get; }
  }

  public interface IManagedImport
  {
    [CanBeNull] string TargetNamespace { get; }
  }

  public sealed class AsyncMethodSteppingInformation
  {
    /// <summary>
    /// Starts at -1, while the other fields start as null.
    /// </summary>
    public int CatchHandlerOffset = -1;
    public int[] YieldOffsets;
    public int[] ResumeOffsets;
    public MetadataToken[] ResumeMethods;
  }

  public interface IManagedSymbolMethod
  {
    uint Token { get; }
    IReadOnlyList<IManagedDocument> Documents { get; }
    IReadOnlyList<IManagedSequencePoint> SequencePoints { get; }
    [CanBeNull] uint? KickoffMethod { get; }
    [CanBeNull] AsyncMethodSteppingInformation AsyncMethodSteppingInformation { get; }
    [CanBeNull] IManagedSequencePoint GetCurrentSequencePoint(uint ilOffset);
    [CanBeNull] IManagedSequencePoint GetNextSequencePoint(IManagedSequencePoint sequencePoint);
    [CanBeNull] IManagedSequencePoint GetSequencePoint(ISymbolUrl url, int line, int column, bool allowNearest);
    IReadOnlyList<IManagedLocalVariable> GetLocals(uint ilOffset);
    ISet<IManagedImport> GetImports();
    ISet<IManagedImport> GetAvailableImports(IMetadataAssemblyInternals assembly);
  }

  public interface IManagedSymbolReaderFactory
  {
    [CanBeNull] IModuleSymbols CreateModuleSymbols(string modulePath);
  }

  public interface IVirtualPathSymbolManager
  {
    [CanBeNull] IManagedDocument TryGetDocument(IModuleInfo moduleInfo, SymbolsSourceType sourceType);
  }

  /// <summary>
  /// Finds, among the module's symbol documents, the one whose url is the same file as the given
  /// path; sourceType is not used, and a null module or null symbols give null.
  /// </summary>
  public class VirtualPathSymbolManager(string filePath) : IVirtualPathSymbolManager
  {
    private readonly ISymbolUrl myUrl = new FileUrl(filePath);

    public IManagedDocument TryGetDocument(IModuleInfo moduleInfo, SymbolsSourceType sourceType) =>
      moduleInfo?.Symbols?.Documents.FirstOrDefault(d => d.Url.SameFile(myUrl));

    /// <summary>
    /// Only its OriginUrl is used, by SameFile.
    /// </summary>
    private sealed record FileUrl(string OriginUrl) : ISymbolUrl;
  }

  public static class ManagedSymbolsEx
  {
    /// <summary>
    /// The span runs from the earliest visible start to the latest visible end, which may come from
    /// different points: starts (3,5) and (7,1) with ends (3,20) and (9,2) give (3,5) to (9,2).
    /// Hidden points are ignored, and no visible points give null.
    /// </summary>
    public static PositionSpan? GetMethodRange(this IEnumerable<IManagedSequencePoint> sequencePoints)
    {
      var visible = sequencePoints.Where(x => !x.IsHidden).ToList();
      if (visible.Count == 0)
        return null;
      var first = visible.OrderBy(x => x.StartLine).ThenBy(x => x.StartColumn).First();
      var last = visible.OrderBy(x => x.EndLine).ThenBy(x => x.EndColumn).Last();
      return new PositionSpan(first.StartLine, first.StartColumn, last.EndLine, last.EndColumn);
    }

    /// <summary>
    /// False when either url is null or empty; otherwise both are made full paths, so relative ones
    /// resolve against the current directory, and compared ignoring case.
    /// </summary>
    public static bool SameFile(this ISymbolUrl url, ISymbolUrl other) =>
      url?.OriginUrl is { Length: > 0 } a && other?.OriginUrl is { Length: > 0 } b &&
      string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), System.StringComparison.OrdinalIgnoreCase);
  }
}
