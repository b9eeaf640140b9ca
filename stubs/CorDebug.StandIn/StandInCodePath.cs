// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): where a function's code goes when it runs
// on: the offsets a step stops at, where a state machine's MoveNext resumes after an await, and the driver's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata.Ecma335;

namespace CorDebug.StandIn
{
  public sealed partial class StandInFunction
  {
    private static readonly Guid ourAsyncSteppingInfo = new("54FD2AC5-E925-401A-9C2A-F94F171072F8");

    // Offsets of its sequence points, hidden ones too: the runtime's stepper stops at each.
    internal IReadOnlyList<uint> StopOffsets { get; }

    // The resume offsets of its awaits in itself (the PDB's async stepping information).
    internal IEnumerable<uint> ResumeOffsets
    {
      get
      {
        if (Module.Symbols is not { } pdb) yield break;
        foreach (var handle in pdb.GetCustomDebugInformation(MetadataTokens.MethodDefinitionHandle(Token)))
        {
          var info = pdb.GetCustomDebugInformation(handle);
          if (pdb.GetGuid(info.Kind) != ourAsyncSteppingInfo) continue;
          var blob = pdb.GetBlobReader(info.Value);
          blob.ReadUInt32();
          while (blob.RemainingBytes > 0)
          {
            blob.ReadUInt32();
            var resume = blob.ReadUInt32();
            if ((0x06000000 | blob.ReadCompressedInteger()) == Token) yield return resume;
          }
        }
      }
    }
  }

  public sealed partial class StandInProcess
  {
    // Driver: the thread calls a function of any module (a frame for it pushed at its start), raising the breakpoint
    // armed at its start.
    public void Call(StandInThread thread, StandInFunction function) => Post(() =>
    {
      thread.PushFrame(function, null);
      var breakpoint = function.Breakpoints.FirstOrDefault(b => b.IsActive && b.Offset == 0);
      return breakpoint == null ? null : cb => cb.OnBreakpoint(AppDomain, thread, breakpoint);
    });
  }
}
