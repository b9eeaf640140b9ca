/*
 * Loads a module's Portable PDB data and answers debugger queries by method token: sequence
 * points, local variables, import scopes, async stepping data and the source documents they point
 * to. TryOpen first tries the PDB that the PE image embeds or references, then an explicit path or
 * a .pdb file beside the module. One MetadataReader serves the instance for its whole life.
 * Methods and documents are built on first request and cached under locks, so repeated lookups
 * return the same objects. Method objects keep reading locals and imports through the owner's
 * reader, and Dispose releases the provider behind it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Client;
using Mono.Debugging.ModuleSymbols;

namespace Debugger.Common.ManagedSymbols
{
  public class PortablePdbSymbolReaderFactory(PdbSearcher pdbSearcher = null) : IManagedSymbolReaderFactory
  {
    /// <summary>
    /// The searcher's PDB path, if any, is only the fallback; with no searcher, only the
    /// PE-referenced and side-by-side files are tried.
    /// </summary>
    public virtual IModuleSymbols CreateModuleSymbols(string modulePath) =>
      PortablePdbModuleSymbols.TryOpen(modulePath, pdbSearcher?.FindPdb(modulePath));
  }

  public sealed class PortablePdbModuleSymbols : IModuleSymbols, IDisposable
  {
    /// <summary>
    /// Kind GUID of the custom debug information record that ReadAsyncInfo parses into async
    /// stepping data.
    /// </summary>
    private static readonly Guid ourAsyncInfoKind = new("54FD2AC5-E925-401A-9C2A-F94F171072F8");
    /// <summary>
    /// Kind GUID whose presence among a document's custom debug information marks that document's
    /// source as embedded.
    /// </summary>
    private static readonly Guid ourEmbeddedSourceKind = new("0E8A571B-6926-466E-B4AD-8AB04611F5FE");
    private readonly MetadataReaderProvider myProvider;
    private readonly MetadataReader myReader;
    /// <summary>
    /// Keyed by the full method token. Null results are stored too, so a token without debug data
    /// is not looked up again.
    /// </summary>
    private readonly Dictionary<uint, IManagedSymbolMethod> myMethods = new();
    private readonly Dictionary<DocumentHandle, IManagedDocument> myDocuments = new();

    public PortablePdbModuleSymbols(MetadataReaderProvider provider)
    {
      myProvider = provider;
      myReader = provider.GetMetadataReader();
    }

    /// <summary>
    /// Returns null for a null or missing module, when no PDB is found, or when reading fails with
    /// a bad image, IO or invalid data exception; any other exception propagates.
    /// </summary>
    public static PortablePdbModuleSymbols TryOpen(string modulePath, string pdbPath = null)
    {
      if (modulePath == null || !File.Exists(modulePath))
        return null;
      try
      {
        using var peReader = new PEReader(File.OpenRead(modulePath));
        // The callback reads the whole PDB into memory, so the file is closed once reading ends. A
        // nonexistent path yields null. When this finds a PDB, pdbPath is not consulted.
        if (peReader.TryOpenAssociatedPortablePdb(modulePath,
              p => File.Exists(p) ? new MemoryStream(File.ReadAllBytes(p)) : null, out var provider, out _) && provider != null)
          return new PortablePdbModuleSymbols(provider);
        // Fallback name, e.g. app.dll becomes app.pdb when no explicit path was given.
        var pdb = pdbPath ?? Path.ChangeExtension(modulePath, ".pdb");
        return File.Exists(pdb)
          ? new PortablePdbModuleSymbols(MetadataReaderProvider.FromPortablePdbStream(new MemoryStream(File.ReadAllBytes(pdb))))
          : null;
      }
      catch (Exception e) when (e is BadImageFormatException or IOException or InvalidDataException)
      {
        return null;
      }
    }

    public bool DecompiledSourcesEnabled() => false;

    /// <summary>
    /// Builds a new list on each call, but every element comes from the GetDocument cache.
    /// </summary>
    public IReadOnlyList<IManagedDocument> Documents => myReader.Documents.Select(GetDocument).ToList();

    /// <summary>
    /// sourceType and allowNearest are not used. The lock makes lookup, creation and storing one
    /// step, so concurrent callers for one token share a single instance.
    /// </summary>
    public IManagedSymbolMethod GetMethod(uint token, SymbolsSourceType sourceType = SymbolsSourceType.Default, bool allowNearest = true)
    {
      lock (myMethods)
      {
        if (myMethods.TryGetValue(token, out var method))
          return method;
        method = CreateMethod(token);
        myMethods[token] = method;
        return method;
      }
    }

    private IManagedSymbolMethod CreateMethod(uint token)
    {
      // Only tokens whose top byte is 0x06, the MethodDef table, are accepted. For example,
      // 0x06000012 gives row 18.
      if (token >> 24 != 0x06)
        return null;
      var row = (int)(token & 0xFFFFFF);
      // MethodDebugInformation rows run parallel to MethodDef rows, so row 0 or a row past its
      // count has no debug data.
      if (row == 0 || row > myReader.MethodDebugInformation.Count)
        return null;
      var handle = MetadataTokens.MethodDefinitionHandle(row);
      var info = myReader.GetMethodDebugInformation(handle);
      var points = info.SequencePointsBlob.IsNil
        ? new List<IManagedSequencePoint>()
        : info.GetSequencePoints().Select(p => (IManagedSequencePoint)new SequencePoint(GetDocument(p.Document), p)).ToList();
      var scopes = myReader.GetLocalScopes(handle).Select(myReader.GetLocalScope).ToList();
      // A method with neither sequence points nor local scopes counts as having no symbols.
      if (points.Count == 0 && scopes.Count == 0)
        return null;
      // Set for a state machine method: the token of the method that started it, otherwise null.
      var kickoff = info.GetStateMachineKickoffMethod();
      return new Method(this, token, points, scopes, kickoff.IsNil ? null : (uint)MetadataTokens.GetToken(kickoff),
        ReadAsyncInfo(handle));
    }

    private IManagedDocument GetDocument(DocumentHandle handle)
    {
      lock (myDocuments)
      {
        if (myDocuments.TryGetValue(handle, out var document))
          return document;
        var doc = myReader.GetDocument(handle);
        // The document is embedded if any of its custom debug information records has the
        // embedded-source kind.
        var embedded = myReader.GetCustomDebugInformation(handle)
          .Any(h => myReader.GetGuid(myReader.GetCustomDebugInformation(h).Kind) == ourEmbeddedSourceKind);
        document = new Document(new Url(myReader.GetString(doc.Name)),
          embedded ? DebugDataOrigin.EmbeddedSource : DebugDataOrigin.None);
        myDocuments[handle] = document;
        return document;
      }
    }

    /// <summary>
    /// Blob layout is a uint32 catch offset, then repeated triples until the blob ends: yield
    /// offset, resume offset, and compressed row of the resume method. Only the first record of the
    /// async kind is used; null when there is none.
    /// </summary>
    private AsyncMethodSteppingInformation ReadAsyncInfo(MethodDefinitionHandle handle)
    {
      foreach (var h in myReader.GetCustomDebugInformation(handle))
      {
        var cdi = myReader.GetCustomDebugInformation(h);
        if (myReader.GetGuid(cdi.Kind) != ourAsyncInfoKind)
          continue;
        var blob = myReader.GetBlobReader(cdi.Value);
        var catchOffset = blob.ReadUInt32();
        var yields = new List<int>();
        var resumes = new List<int>();
        var methods = new List<MetadataToken>();
        while (blob.RemainingBytes > 0)
        {
          yields.Add((int)blob.ReadUInt32());
          resumes.Add((int)blob.ReadUInt32());
          // The compressed row number is combined with the MethodDef token type to form a full
          // method token.
          methods.Add((MetadataToken)((uint)MetadataTokenType.MethodDef | (uint)blob.ReadCompressedInteger()));
        }

        // The stored catch offset is shifted down by one, so a stored 0 becomes -1 and a stored
        // 0x25 becomes 0x24.
        return new AsyncMethodSteppingInformation
        {
          CatchHandlerOffset = (int)catchOffset - 1, YieldOffsets = yields.ToArray(), ResumeOffsets = resumes.ToArray(),
          ResumeMethods = methods.ToArray()
        };
      }

      return null;
    }

    /// <summary>
    /// Walks from the given import scope through its parents until a nil handle, yielding the
    /// innermost scope's imports first. An import with neither a namespace nor an alias is skipped.
    /// </summary>
    private IEnumerable<IManagedImport> ReadImports(ImportScopeHandle scopeHandle)
    {
      while (!scopeHandle.IsNil)
      {
        var scope = myReader.GetImportScope(scopeHandle);
        foreach (var import in scope.GetImports())
        {
          var ns = import.TargetNamespace.IsNil ? null : ReadUtf8(import.TargetNamespace);
          var alias = import.Alias.IsNil ? null : ReadUtf8(import.Alias);
          if (ns != null || alias != null)
            yield return new Import(ns, alias);
        }

        scopeHandle = scope.Parent;
      }
    }

    private string ReadUtf8(BlobHandle handle)
    {
      var bytes = myReader.GetBlobBytes(handle);
      return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Created Method objects still hold this reader for GetLocals and GetImports.
    /// </summary>
    public void Dispose() => myProvider.Dispose();

    private sealed record Url(string OriginUrl) : IManagedSymbolUrl
    {
      /// <summary>
      /// Treats the document name as a local file path.
      /// </summary>
      public bool Exists() => File.Exists(OriginUrl);
      public override string ToString() => OriginUrl;
    }

    private sealed record Document(IManagedSymbolUrl Url, DebugDataOrigin Origin) : IManagedDocument;

    private sealed record Import(string TargetNamespace, string Alias) : IManagedImport;

    private sealed record LocalVariable(string Name, int Index) : IManagedLocalVariable;

    private sealed class SequencePoint : IManagedSequencePoint
    {
      public SequencePoint(IManagedDocument document, System.Reflection.Metadata.SequencePoint p)
      {
        Document = document;
        Offset = p.Offset;
        IsHidden = p.IsHidden;
        StartLine = p.StartLine;
        StartColumn = p.StartColumn;
        EndLine = p.EndLine;
        EndColumn = p.EndColumn;
      }

      public IManagedDocument Document { get; }
      public int Offset { get; }
      public int StartLine { get; }
      public int StartColumn { get; }
      public int EndLine { get; }
      public int EndColumn { get; }
      public bool IsHidden { get; }
      /// <summary>
      /// Formats as, e.g., "IL_001A a.cs(3,5)-(3,20)".
      /// </summary>
      public override string ToString() => $"IL_{Offset:X4} {Document.Url}({StartLine},{StartColumn})-({EndLine},{EndColumn})";
    }

    private sealed class Method : IManagedSymbolMethod
    {
      private readonly PortablePdbModuleSymbols myOwner;
      private readonly List<LocalScope> myScopes;

      public Method(PortablePdbModuleSymbols owner, uint token, List<IManagedSequencePoint> points, List<LocalScope> scopes,
        uint? kickoff, AsyncMethodSteppingInformation asyncInfo)
      {
        myOwner = owner;
        Token = token;
        SequencePoints = points;
        myScopes = scopes;
        KickoffMethod = kickoff;
        AsyncMethodSteppingInformation = asyncInfo;
        // Distinct documents in order of first appearance among the sequence points.
        Documents = points.Select(p => p.Document).Distinct().ToList();
      }

      public uint Token { get; }
      public IReadOnlyList<IManagedDocument> Documents { get; }
      public IReadOnlyList<IManagedSequencePoint> SequencePoints { get; }
      public uint? KickoffMethod { get; }
      public AsyncMethodSteppingInformation AsyncMethodSteppingInformation { get; }

      /// <summary>
      /// Relies on the points being in IL offset order and includes hidden points. With offsets 0,
      /// 5 and 12, offset 7 gives the point at 5, and an offset below the first point gives null.
      /// </summary>
      public IManagedSequencePoint GetCurrentSequencePoint(uint ilOffset) =>
        SequencePoints.LastOrDefault(p => p.Offset <= ilOffset);

      /// <summary>
      /// Returns null when the given point is the last one.
      /// </summary>
      public IManagedSequencePoint GetNextSequencePoint(IManagedSequencePoint sequencePoint) =>
        SequencePoints.FirstOrDefault(p => p.Offset > sequencePoint.Offset);

      public IManagedSequencePoint GetSequencePoint(ISymbolUrl url, int line, int column, bool allowNearest)
      {
        // Hidden points and points in other files are never matched, even by the nearest-line
        // fallback.
        var candidates = SequencePoints.Where(p => !p.IsHidden && p.Document.Url.SameFile(url)).ToList();
        var onLine = candidates.Where(p => p.StartLine <= line && line <= p.EndLine).ToList();
        var exact = column > 0
          ? onLine.Where(p => p.StartLine != line || p.StartColumn <= column).OrderByDescending(p => p.StartLine)
            .ThenByDescending(p => p.StartColumn).FirstOrDefault()
          : onLine.OrderBy(p => p.Offset).FirstOrDefault();
        // the nearest only for a line inside the method (one with no code of its own)
        if (exact != null || !allowNearest || candidates.All(p => p.StartLine > line))
          return exact;
        return candidates.Where(p => p.StartLine >= line).OrderBy(p => p.StartLine).ThenBy(p => p.StartColumn).FirstOrDefault();
      }

      public IReadOnlyList<IManagedLocalVariable> GetLocals(uint ilOffset)
      {
        var reader = myOwner.myReader;
        // Scopes contain ilOffset with the end excluded. Nested scopes all match, so the locals of
        // both outer and inner scopes are returned.
        return myScopes.Where(s => s.StartOffset <= ilOffset && ilOffset < s.EndOffset)
          .SelectMany(s => s.GetLocalVariables().Select(reader.GetLocalVariable))
          .Where(v => (v.Attributes & LocalVariableAttributes.DebuggerHidden) == 0)
          .Select(v => (IManagedLocalVariable)new LocalVariable(reader.GetString(v.Name), v.Index)).ToList();
      }

      /// <summary>
      /// Reads the import scope of the first local scope and its parents. A method with no local
      /// scopes has an empty set.
      /// </summary>
      public ISet<IManagedImport> GetImports() =>
        myScopes.Count == 0 ? new HashSet<IManagedImport>() : myOwner.ReadImports(myScopes[0].ImportScope).ToHashSet();

      /// <summary>
      /// The assembly is not consulted; the result equals GetImports.
      /// </summary>
      public ISet<IManagedImport> GetAvailableImports(IMetadataAssemblyInternals assembly) => GetImports();
    }
  }
}
