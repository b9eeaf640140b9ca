/*
 * Represents the `this` argument of a frame. It reads argument slot 0, takes its name from the
 * shared naming helper and its type from the constructor, and is reported as context and
 * read-only.
 */
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ChildPresenters;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Values.ChildPresenters;

namespace Mono.Debugging.Win32.Values.ValueReferences;

internal class CorThisReference : CorArgumentReferenceBase
{
  private readonly JetMetadataTypeLite myThisType;

  public CorThisReference(IStackFrame<ICorFrame> frame, JetMetadataTypeLite thisType, IValueRoleFactory<ICorValue> roleFactory)
    : base(frame, roleFactory)
  {
    myThisType = thisType;
  }

  /// <summary>
  /// Slot 0 is where `this` is read from; the other members here only change how it is named and
  /// shown.
  /// </summary>
  protected override int ArgumentIndex => 0;

  public override string DefaultName => ValueReferenceNamingUtil.GetThisName();

  public override IMetadataTypeLite DeclaredType => myThisType;

  public override ValueOriginKind OriginKind => ValueOriginKind.Context;

  public override ValueFlags DefaultFlags => ValueFlags.IsReadOnly;
}
