/*
 * Reads the portable PDB built beside Debuggee.dll and takes the hash algorithm and hash it
 * records for Program.cs. It then checks that the session's source hash checker accepts that file
 * and rejects a copy with one line appended.
 */
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32;
using Xunit;

namespace Tests
{
  public class J26_SourceHashTests
  {
    [Fact]
    public void J26_SourceMatchingPdbPassesEditedCopyFails()
    {
      using var lifetime = new LifetimeDefinition();
      var session = (CoreClrDebuggerSession) DebuggerSessionContainer.CreateSession(GenericCoreClrDebuggerType.Instance,
        lifetime.Lifetime, Logger.GetLogger("Tests"));
      using var pdb = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(Path.ChangeExtension(DebugSession.DebuggeeDll, ".pdb")));
      var reader = pdb.GetMetadataReader();
      var document = reader.Documents.Select(reader.GetDocument).Single(d => reader.GetString(d.Name).EndsWith("Program.cs"));
      // The document name is the source path recorded at build time, so the file must still be at
      // that path for the first check.
      var (source, algorithm, hash) = (reader.GetString(document.Name), reader.GetGuid(document.HashAlgorithm), reader.GetBlobBytes(document.Hash));
      var edited = Path.GetTempFileName();
      try
      {
        // Appending a comment changes the bytes, so the recorded hash can no longer match.
        File.WriteAllText(edited, File.ReadAllText(source) + "// edited\n");
        var checker = session.HashCheckerProvider.GetSourceHashChecker();
        Assert.True(checker.Matches(source, algorithm, hash));
        Assert.False(checker.Matches(edited, algorithm, hash));
      }
      finally
      {
        File.Delete(edited);
      }
    }
  }
}
