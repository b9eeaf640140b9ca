/*
 * Represents a variable of an exception-trace frame whose value no longer exists. It keeps the
 * name, origin, flags and declared type so the variable can still be listed. Reading, writing or
 * asking for a role throws an EvaluatorException. AppDomainId and TypeUniverse are only stored and
 * exposed.
 */
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Values.ValueReferencesRealizations.Unreachables
{
  // A value of an exception-trace frame: its name and type are known, the value itself is gone.
  public class UnreachableSnapshotValueReference : IValueReference<ICorValue>
  {
    private readonly IStackFrame<ICorFrame> myFrame;

    public UnreachableSnapshotValueReference(string name, IStackFrame<ICorFrame> frame, ValueOriginKind originKind, ValueFlags defaultFlags,
      IMetadataTypeLite declaredType, ulong appDomainId, ITypeUniverse typeUniverse)
    {
      DefaultName = name;
      myFrame = frame;
      OriginKind = originKind;
      DefaultFlags = defaultFlags;
      DeclaredType = declaredType;
      AppDomainId = appDomainId;
      TypeUniverse = typeUniverse;
    }

    public string DefaultName { get; }
    public IMetadataTypeLite DeclaredType { get; }
    public ValueOriginKind OriginKind { get; }
    public ValueFlags DefaultFlags { get; }
    public ulong AppDomainId { get; }
    public ITypeUniverse TypeUniverse { get; }
    public IStackFrame OriginatingFrame => myFrame;
    public IDebuggerHierarchyObject Parent => myFrame;
    public bool IsWriteable => false;

    /// <summary>
    /// Throws instead of returning null; GetPrimaryRole throws too, so no role can be computed for
    /// this variable.
    /// </summary>
    public ICorValue GetValue(IValueFetchOptions options) => throw Unavailable();

    public void SetValue(ICorValue value, IValueFetchOptions options) => throw Unavailable();

    public IValueRole GetPrimaryRole(IValueFetchOptions options) => throw Unavailable();

    /// <summary>
    /// A new exception is made on each call, with the variable's name in its message.
    /// </summary>
    private EvaluatorException Unavailable() => new($"The value of '{DefaultName}' is not available: its frame has already been left");
  }
}
