/*
 * Renders the children of value types marked with InlineArrayAttribute: first the ordinary object
 * children, then the inline elements. The element count comes from the attribute's first
 * constructor argument, and the element type from the struct's single instance field. Primitive
 * elements are read as one blob. Value-type and reference-type elements each get a reference built
 * from the struct's address, element size and index. The handle list shared with reference-type
 * elements is disposed and cleared each time the session continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.TypeRender;
using Mono.Debugging.Backend.Values.Render.ChildrenRenderers;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.Values.ValueReferences;

namespace Mono.Debugging.Win32.Values.ChildPresenters;

[DebuggerSessionComponent]
public class InlineArrayStructChildrenRenderer : ArrayChildrenRendererBase<ICorValue, IObjectValueRole<ICorValue>>
{
  public override int Priority => 1;

  private readonly CorDebuggerSession mySession;
  private readonly ObjectChildrenRenderer<ICorValue> myObjectChildrenRenderer;
  /// <summary>
  /// Passed to each reference-type element reference. It is emptied only by the continue handler
  /// below.
  /// </summary>
  private readonly List<ICorDebugHandleValue> myPinnedValues = [];

  public InlineArrayStructChildrenRenderer(
    CorDebuggerSession session,
    ObjectChildrenRenderer<ICorValue> objectChildrenRenderer)
  {
    mySession = session;
    myObjectChildrenRenderer = objectChildrenRenderer;
    // The subscription lasts as long as the session lifetime.
    session.AfterContinueCalled.Advise(session.Lifetime, _ =>
    {
      foreach (var value in myPinnedValues)
        value.Dispose();
      myPinnedValues.Clear();
    });
  }

  protected override IEnumerable<IValueEntity> GetChildren(
    IObjectValueRole<ICorValue> valueRole, IMetadataTypeLite instanceType,
    IPresentationOptions options, JetBrains.Util.IUserDataHolder dataHolder, CancellationToken token)
  {
    var objectChildren = myObjectChildrenRenderer.GetChildren(valueRole, instanceType, options, dataHolder, token);
    foreach (var child in objectChildren)
      yield return child;

    foreach (var child in GetInlineArrayElements(valueRole, options, token))
      yield return child;
  }

  private IEnumerable<IValueEntity> GetInlineArrayElements(
    IObjectValueRole<ICorValue> valueRole, IPresentationOptions options,
    CancellationToken token)
  {
    // Single throws if the attribute is absent or matched more than once. IsApplicable already
    // requires it to be present. For [InlineArray(8)] the value is 8.
    var attributeValue = valueRole.ReifiedType.MetadataType.CustomAttributes
      .Single(x => x.UsedConstructor?.DeclaringType.FullName == "System.Runtime.CompilerServices.InlineArrayAttribute").ConstructorArguments.First().Value;

    int length = Convert.ToInt32(attributeValue);

    // An inline array struct must have exactly one instance field; Single throws otherwise.
    var onlyField = valueRole.GetInstanceFieldReferences().Single();

    var elementType = onlyField.DeclaredType.NotNull("Couldn't get a type of InlineArray struct field");

    IEnumerable<IValueReference<ICorValue>> elementReferences;
    if (elementType.IsPrimitive())
    {
      elementReferences = valueRole.ReadValueAsArrayBlob(elementType.GetMetadataElementType().ToPrimitiveType(), length, options);
    }
    else
    {
      elementReferences = GetInlineArrayComplexElements(valueRole, options, elementType, length, onlyField);
    }

    // Caching with capacity length means each element reference is created once, even if
    // SplitChunk indexes the same position again. For length 8, indexes 0 to 7 are requested.
    var cachedEnumerable = new JetBrains.Util.Collections.CachedEnumerable<IValueReference<ICorValue>>(elementReferences, length);
    foreach (var element in SplitChunk(0, length, index => cachedEnumerable[index], token))
      yield return element;
  }

  private IEnumerable<IValueReference<ICorValue>> GetInlineArrayComplexElements(
    IObjectValueRole<ICorValue> valueRole,
    IPresentationOptions options,
    IMetadataTypeLite elementType,
    int length,
    IFieldValueReference<ICorValue> onlyField)
  {
    // Because this method is an iterator, these reads run only when the cached enumerable first
    // pulls an element.
    var frame = valueRole.ValueReference.OriginatingFrame;
    var outerValueCorValue = valueRole.ValueReference.GetValue(options).Value;
    // A boxed struct is unwrapped so the address is that of the struct data, not the box.
    if (outerValueCorValue.IsBoxed())
      outerValueCorValue = outerValueCorValue.Unwrap();
    // Throws if the address cannot be obtained.
    HResultsEx.AssertSucceeded(outerValueCorValue.GetAddress(out var startAddress));

    if (elementType.IsRuntimeValueType())
    {
      // The single field's value is the first element, so its size is the size of every element.
      var elementSize = onlyField.GetValue(options).Value.GetSize();
      for (int i = 0; i < length; i++)
      {
        yield return new CorFixedStructValueReference(
          (long)startAddress, (int)elementSize, mySession, ValueServices.RoleFactory, valueRole.ValueReference,
          ValueServices.ValueFactory, frame, i, elementType);
      }
    }
    else
    {
      // Reference-type elements are stored as object references, which are 8 bytes in a 64-bit
      // process and 4 bytes otherwise.
      int elementSize = Client.ProcessInfo.Is64BitProcess ? 8 : 4;
      var corProcess = mySession.CorProcess;
      var corProcess5 = ComObjectEx.QIStrong<ICorDebugProcess5>(mySession.CorProcess);
      for (int i = 0; i < length; i++)
      {
        yield return new CorFixedClassValueReference(
          (long)startAddress, (uint)elementSize, corProcess, corProcess5,
          ValueServices.RoleFactory, valueRole.ValueReference, ValueServices.ValueFactory, frame, i,
          myPinnedValues, elementType);
      }
    }
  }

  /// <summary>
  /// Only value types that carry the attribute qualify, which is what GetInlineArrayElements relies
  /// on.
  /// </summary>
  protected override bool IsApplicable(
    IMetadataTypeLite type, IPresentationOptions options, JetBrains.Util.IUserDataHolder dataHolder)
  {
    return type.IsRuntimeValueType()
      && type.HasCustomAttribute("System.Runtime.CompilerServices.InlineArrayAttribute");
  }
}
