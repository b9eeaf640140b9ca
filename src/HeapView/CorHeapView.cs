/*
 * Finds the managed heap objects of a type, of anything derived from it or of anything
 * implementing it, and exposes them as read-only references by address. CorHeapView walks the heap
 * through ICorDebugProcess5, resolving each object's runtime type to metadata. A heap reference
 * swaps its primary object role for CorHeapObjectValueRole, which delegates to the ordinary role
 * but wraps each instance field as a CorHeapFieldReference, so browsing from a heap object keeps
 * yielding heap references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.HeapView
{
  // An object on the managed heap, found by its exact address. Its object role gives heap fields.
  public class CorHeapValueReference : IValueReference<ICorValue>
  {
    /// <summary>
    /// Without a role factory the reference has no primary role.
    /// </summary>
    public CorHeapValueReference(ICorDebugProcess process, ulong exactValueAddress, IValueRoleFactory<ICorValue> roleFactory = null)
    {
      Process = process;
      ExactValueAddress = exactValueAddress;
      RoleFactory = roleFactory;
    }

    public ICorDebugProcess Process { get; }
    public ulong ExactValueAddress { get; }
    public IValueRoleFactory<ICorValue> RoleFactory { get; }
    /// <summary>
    /// The name is the hex address: an object at 4096 shows as 0x1000.
    /// </summary>
    public virtual string DefaultName => $"0x{ExactValueAddress:X}";
    public IMetadataTypeLite DeclaredType => null;
    public ValueOriginKind OriginKind => ValueOriginKind.Normal;
    public ValueFlags DefaultFlags => ValueFlags.None;
    public IStackFrame OriginatingFrame => null;
    public bool IsWriteable => false;
    public IDebuggerHierarchyObject Parent => null;

    /// <summary>
    /// The object is looked up at its address on each read.
    /// </summary>
    public virtual ICorValue GetValue(IValueFetchOptions options) => SimpleCorValue.Create(Process.GetObject(ExactValueAddress));

    public void SetValue(ICorValue value, IValueFetchOptions options) => throw new NotSupportedException("Heap objects are read-only here");

    public IValueRole GetPrimaryRole(IValueFetchOptions options)
    {
      var role = RoleFactory?.GetPrimaryRole(this, options);
      // Only object roles are wrapped; any other role is returned unchanged.
      return role is IObjectValueRole<ICorValue> objectRole ? new CorHeapObjectValueRole(this, objectRole) : role;
    }
  }

  // A field of a heap object, at its exact address in the debuggee's memory.
  public class CorHeapFieldReference : CorHeapValueReference, IFieldValueReference<ICorValue>
  {
    private readonly IFieldValueReference<ICorValue> myField;

    /// <summary>
    /// The base address is that of the field's value, read once here with no fetch options; the
    /// name and later reads come from the field itself.
    /// </summary>
    public CorHeapFieldReference(ICorDebugProcess process, IFieldValueReference<ICorValue> field, IValueRoleFactory<ICorValue> roleFactory)
      : base(process, field.GetValue(null).Value.GetAddress(), roleFactory) => myField = field;

    public override string DefaultName => myField.DefaultName;

    public override ICorValue GetValue(IValueFetchOptions options) => myField.GetValue(options);
  }

  public class CorObjectHeapRole
  {
    /// <summary>
    /// Holds the heap reference that object and delegate heap roles share.
    /// </summary>
    public CorObjectHeapRole(CorHeapValueReference heapReference) => HeapReference = heapReference;

    public CorHeapValueReference HeapReference { get; }
  }

  public class CorHeapObjectValueRole : CorObjectHeapRole, IObjectValueRole<ICorValue>
  {
    private readonly IObjectValueRole<ICorValue> myRole;

    public CorHeapObjectValueRole(CorHeapValueReference heapReference, IObjectValueRole<ICorValue> role) : base(heapReference) => myRole = role;

    /// <summary>
    /// The value reference is the heap reference; type, id, properties and array reads come from
    /// the wrapped role.
    /// </summary>
    public IValueReference<ICorValue> ValueReference => HeapReference;
    public IMetadataTypeLite Type => myRole.Type;
    public IReifiedType ReifiedType => myRole.ReifiedType;
    public long? UniqueId => myRole.UniqueId;

    public IEnumerable<IFieldValueReference<ICorValue>> GetInstanceFieldReferences(bool includeBase = false) =>
      myRole.GetInstanceFieldReferences(includeBase).Select(f => new CorHeapFieldReference(HeapReference.Process, f, HeapReference.RoleFactory));

    public IValueReference<ICorValue> GetInstancePropertyReference(string name, bool includeBase) => myRole.GetInstancePropertyReference(name, includeBase);

    public IEnumerable<IValueReference<ICorValue>> ReadValueAsArrayBlob(Type elementType, int length, IValueFetchOptions options) =>
      myRole.ReadValueAsArrayBlob(elementType, length, options);
  }
}

namespace Mono.Debugging.Win32.HeapView.Delegates
{
  public class CorDelegateObjectHeapValueRole : CorObjectHeapRole
  {
    public CorDelegateObjectHeapValueRole(CorHeapValueReference heapReference) : base(heapReference) { }
  }
}

namespace Mono.Debugging.Win32.HeapView
{
  // The managed heap of the debuggee, walked through the runtime's heap enumeration while the process is stopped.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorHeapView : Mono.Debugging.Client.HeapView.IHeapView
  {
    private readonly CorDebuggerSession mySession;

    public CorHeapView(CorDebuggerSession session) => mySession = session;

    /// <summary>
    /// Heap walking needs ICorDebugProcess5 on the process.
    /// </summary>
    public bool IsSupported => mySession.CorProcess.Is<ICorDebugProcess5>();

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServices { get; protected internal set; }

    public IEnumerable<IValueReference> GetReferencesForInstancesAndDescendantsOf(string typeName, IValueFetchOptions options, CancellationToken token)
    {
      var process = mySession.CorProcess.QI<ICorDebugProcess5>();
      // No ICorDebugProcess5 or a failing EnumerateHeap yields an empty sequence.
      if (process == null || process.EnumerateHeap(out var heap) < 0)
        yield break;
      var objects = new COR_HEAPOBJECT[1];
      // One object per Next call; the loop stops when Next returns anything but S_OK or fetches
      // nothing. As an iterator, the walk advances only as the caller consumes it.
      while (heap.Next(1, objects, out var fetched) == 0 && fetched == 1)
      {
        token.ThrowIfCancellationRequested();
        // Objects whose type can't be resolved or isn't a class type are skipped.
        if (process.GetTypeForTypeID(objects[0].type, out var type) >= 0 && type.GetMetadataType(mySession) is IMetadataClassType classType &&
            IsInstanceOf(classType.Type, typeName))
          yield return new CorHeapValueReference(mySession.CorProcess, objects[0].address, ValueServices?.RoleFactory);
      }
    }

    private static bool IsInstanceOf(IMetadataTypeInfo type, string typeName)
    {
      // Climbs the base chain, matching the full name of each type or of any interface it lists: a
      // class whose base implements System.IDisposable matches "System.IDisposable".
      for (var t = type; t != null; t = t.Base?.Type)
        if (t.FullyQualifiedName == typeName || t.Interfaces.Any(i => i.Type.FullyQualifiedName == typeName))
          return true;
      return false;
    }
  }
}

namespace Mono.Debugging.Win32
{
  public static class CorHeapViewEx
  {
    /// <summary>
    /// References not typed over ICorValue are dropped silently.
    /// </summary>
    public static IEnumerable<IValueReference<ICorValue>> ToCorRefs(this IEnumerable<IValueReference> references) =>
      references.OfType<IValueReference<ICorValue>>();
  }
}
