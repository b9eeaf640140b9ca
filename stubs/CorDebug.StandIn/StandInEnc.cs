// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): Edit and Continue deltas applied to a
// module (ICorDebugModule2.ApplyChanges), whether the JIT optimizes a module's code, and which custom notifications are on.
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using JetBrains.Debugger.CorApi.ComInterop;

namespace CorDebug.StandIn
{
  public sealed partial class StandInModule : ICorDebugModule2
  {
    private const int DisableOptimizations = 0x100;
    private bool? myIsDebugCompiled;

    // The generation of its code: 1 as loaded, one more for each delta applied.
    public uint EncVersion { get; private set; } = 1;

    // The JIT keeps the code unoptimized when the assembly's DebuggableAttribute says so.
    public bool IsDebugCompiled => myIsDebugCompiled ??= Metadata.GetAssemblyDefinition().GetCustomAttributes()
      .Select(Metadata.GetCustomAttribute)
      .Where(a => a.Constructor.Kind == HandleKind.MemberReference &&
                  TypeNames.Of(Metadata, Metadata.GetMemberReference((MemberReferenceHandle) a.Constructor).Parent) == "System.Diagnostics.DebuggableAttribute")
      .Select(a => Metadata.GetBlobReader(a.Value))
      .Any(blob =>
      {
        blob.ReadUInt16(); // prolog; then (DebuggingModes) or (bool tracking, bool optimizerDisabled)
        return blob.RemainingBytes == 6 ? (blob.ReadInt32() & DisableOptimizations) != 0 : blob.ReadUInt16() >> 8 != 0;
      });

    // The methods the delta's EnC map names get the bodies its method rows point at in the IL delta, as a new version.
    public unsafe int ApplyChanges(uint cbMetadata, byte[] pbMetadata, uint cbIL, byte[] pbIL)
    {
      MetadataReader delta;
      try { delta = MetadataReaderProvider.FromMetadataImage(ImmutableArray.Create(pbMetadata, 0, (int) cbMetadata)).GetMetadataReader(); }
      catch (BadImageFormatException) { return StandInRuntime.E_INVALIDARG; }
      var methods = delta.GetEditAndContinueMapEntries().Where(h => h.Kind == HandleKind.MethodDefinition).ToList();
      lock (Process.Lock)
      {
        EncVersion++;
        fixed (byte* il = pbIL)
          for (var row = 1; row <= methods.Count; row++)
          {
            var rva = delta.GetMethodDefinition(MetadataTokens.MethodDefinitionHandle(row)).RelativeVirtualAddress;
            if (rva == 0 || rva >= cbIL || GetFunctionFromToken((uint) MetadataTokens.GetToken(methods[row - 1]), out var function) < 0) continue;
            var body = MethodBodyBlock.Create(new BlobReader(il + rva, (int) cbIL - rva));
            ((StandInFunction) function).Update(body.GetILBytes(), EncVersion);
          }
      }
      return 0;
    }
  }

  public sealed partial class StandInProcess
  {
    // Driver: whether the debugger enabled custom notifications of the class.
    public bool NotifiesOf(string classFullName)
    {
      lock (myLock) return myNotified.Any(c => c.FullName == classFullName);
    }
  }

  public sealed partial class StandInFunction
  {
    public uint Version { get; private set; } = 1;

    internal void Update(byte[] il, uint version)
    {
      IL = il;
      Version = version;
    }
  }
}
