/*
 * References to elements of inline arrays, each found by arithmetic on a start address instead of
 * through the runtime's array API. The base class computes the element address and gives read-only
 * reference behavior. The struct variant copies the element's bytes into a struct value through
 * the session. The class variant reads an object reference from memory and returns a pinned handle
 * to the object, adding the handle to a list the creator owns.
 */
using System;
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Win32.Values.ValueReferences
{
  // An element of an inline array: the element lives at a fixed address inside the outer value.
  public abstract class CorFixedValueReferenceBase : IValueReference<ICorValue>
  {
    protected readonly long myAddress;
    private readonly IValueRoleFactory<ICorValue> myRoleFactory;
    private readonly IValueReference<ICorValue> myParent;
    protected readonly IValueFactory<ICorValue> myValueFactory;
    private readonly int myIndex;

    protected CorFixedValueReferenceBase(long startAddress, long elementSize, IValueRoleFactory<ICorValue> roleFactory,
      IValueReference<ICorValue> parent, IValueFactory<ICorValue> valueFactory, IStackFrame frame, int index, IMetadataTypeLite elementType)
    {
      // Element i sits i element sizes past the start; for start 1000, size 8 and index 3, the
      // address is 1024.
      myAddress = startAddress + elementSize * index;
      myRoleFactory = roleFactory;
      myParent = parent;
      myValueFactory = valueFactory;
      OriginatingFrame = frame;
      myIndex = index;
      DeclaredType = elementType;
    }

    public string DefaultName => $"[{myIndex}]";
    public IMetadataTypeLite DeclaredType { get; }
    public ValueOriginKind OriginKind => ValueOriginKind.Normal;
    /// <summary>
    /// No CanSetValue flag is given, which matches IsWriteable false and the throwing SetValue.
    /// </summary>
    public ValueFlags DefaultFlags => ValueFlags.None;
    public IStackFrame OriginatingFrame { get; }
    public bool IsWriteable => false;
    public IDebuggerHierarchyObject Parent => myParent as IDebuggerHierarchyObject;
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => myRoleFactory.GetPrimaryRole(this, options);
    public abstract ICorValue GetValue(IValueFetchOptions options);
    public void SetValue(ICorValue value, IValueFetchOptions options) => throw new NotSupportedException("Inline array elements are read-only");
  }

  public class CorFixedStructValueReference : CorFixedValueReferenceBase
  {
    private readonly CorDebuggerSession mySession;

    public CorFixedStructValueReference(long startAddress, int elementSize, CorDebuggerSession session, IValueRoleFactory<ICorValue> roleFactory,
      IValueReference<ICorValue> parent, IValueFactory<ICorValue> valueFactory, IStackFrame frame, int index, IMetadataTypeLite elementType)
      : base(startAddress, elementSize, roleFactory, parent, valueFactory, frame, index, elementType) => mySession = session;

    /// <summary>
    /// Each read copies the struct afresh from the element address, typed by the declared element
    /// type and using the originating frame.
    /// </summary>
    public override ICorValue GetValue(IValueFetchOptions options) =>
      SimpleCorValue.Create(mySession.CopyStructFromMemory(myAddress, OriginatingFrame, DeclaredType, options));
  }

  public class CorFixedClassValueReference : CorFixedValueReferenceBase
  {
    private readonly ICorDebugProcess myProcess;
    private readonly ICorDebugProcess5 myProcess5;
    /// <summary>
    /// The creator passes this list in, and every handle pinned here is appended to it, so the
    /// handle is kept after GetValue returns.
    /// </summary>
    private readonly List<ICorDebugHandleValue> myPinnedValues;
    /// <summary>
    /// Also gives the pointer width used to decode the slot: 8 means a 64-bit address and any other
    /// size a 32-bit one.
    /// </summary>
    private readonly uint myElementSize;

    public CorFixedClassValueReference(long startAddress, uint elementSize, ICorDebugProcess process, ICorDebugProcess5 process5,
      IValueRoleFactory<ICorValue> roleFactory, IValueReference<ICorValue> parent, IValueFactory<ICorValue> valueFactory, IStackFrame frame,
      int index, List<ICorDebugHandleValue> pinnedValues, IMetadataTypeLite elementType)
      : base(startAddress, elementSize, roleFactory, parent, valueFactory, frame, index, elementType)
    {
      myProcess = process;
      myProcess5 = process5;
      myPinnedValues = pinnedValues;
      myElementSize = elementSize;
    }

    // The element slot holds an object reference (null for 0): read it and pin the object until the debuggee continues.
    public override ICorValue GetValue(IValueFetchOptions options)
    {
      var bytes = ICorDebugProcessEx.ReadMemory(myProcess, (ulong) myAddress, myElementSize);
      var objectAddress = myElementSize == 8 ? BitConverter.ToUInt64(bytes, 0) : BitConverter.ToUInt32(bytes, 0);
      if (objectAddress == 0)
        return SimpleCorValue.Create(null);
      var value = myProcess.GetObject(objectAddress);
      // An object that cannot be given a pinned handle is returned as it is, and nothing is added
      // to the list.
      if (value?.GetPinnedHandleValue() is not { } handle)
        return SimpleCorValue.Create(value);
      // Every call pins again and appends another handle, so repeated reads make the list grow.
      myPinnedValues.Add(handle);
      // the runtime's object for an address reads a string's length wrongly; the handle's target reads it right
      return SimpleCorValue.Create(handle);
    }
  }
}
