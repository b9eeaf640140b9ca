/*
 * Edit and continue data: a module's metadata and IL deltas, and an active statement's position.
 */
using System;

namespace Debugger.Common.EnC
{
  public class EnCDelta
  {
    public Guid ModuleId { get; set; }
    public byte[] MetadataDelta { get; set; }
    public byte[] ILDelta { get; set; }
  }

  public readonly record struct ActiveStatement(Guid ModuleId, int MethodToken, int MethodVersion, int ILOffset, bool IsLeaf);
}
