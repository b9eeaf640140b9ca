// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): the layout of an [InlineArray(n)] struct,
// its one field repeated n times.
using System.Linq;
using System.Reflection.Metadata;

namespace CorDebug.StandIn
{
  public sealed partial class StandInClass
  {
    private int? myInlineLength;

    public int InlineLength => myInlineLength ??= IsExternal ? 1 : ReadInlineLength();

    private int ReadInlineLength()
    {
      var md = Module.Metadata;
      foreach (var attribute in md.GetTypeDefinition(myHandle).GetCustomAttributes().Select(md.GetCustomAttribute))
      {
        if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
        var parent = md.GetMemberReference((MemberReferenceHandle) attribute.Constructor).Parent;
        if (TypeNames.Of(md, parent) != "System.Runtime.CompilerServices.InlineArrayAttribute") continue;
        var blob = md.GetBlobReader(attribute.Value);
        blob.ReadUInt16(); // prolog
        return blob.ReadInt32();
      }
      return 1;
    }
  }
}
