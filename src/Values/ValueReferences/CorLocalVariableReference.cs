/*
 * Refers to one local variable of a stack frame by its IL slot index. The value is read only from
 * IL frames and cached, with the role factory's IsValid passed as the cache's check. Writes copy
 * the new value into the slot's current value and drop the cache. The name comes from symbols when
 * present, otherwise from a name generated for the index.
 */
using System;
using System.Collections.Generic;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Microsoft.CodeAnalysis.Operations;
using Microsoft.DiaSymReader;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ChildPresenters;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Client.Values.TypeRender;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.ComInterfacesImpl;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Utils;
using SharpGen.Runtime;
using ValueType = System.ValueType;

namespace Mono.Debugging.Win32.Values.ValueReferences;

public class CorLocalVariableReference : ICachedValueReference<ICorValue>
{
  /// <summary>
  /// Null when no symbol information exists for the local, in which case DefaultName falls back to
  /// the index-based name.
  /// </summary>
  [CanBeNull]
  private readonly IManagedLocalVariable mySymbolVariable;

  private readonly IMethodBodyLocalVariable myMethodBodyLocalVariable;
  private readonly IDictionary<IMetadataTypeParameter, IMetadataType> myFrameSubstitution;
  private readonly int myIlIndex;
  private readonly IStackFrame<ICorFrame> myFrame;
  private readonly IValueRoleFactory<ICorValue> myRoleFactory;
  private readonly FetchedCachedValue<ICorValue> myValue;

  public CorLocalVariableReference(
    [CanBeNull] IManagedLocalVariable symbolVariable,
    IMethodBodyLocalVariable methodBodyLocalVariable,
    IDictionary<IMetadataTypeParameter, IMetadataType> frameSubstitution,
    int ilIndex,
    IStackFrame<ICorFrame> frame,
    IValueRoleFactory<ICorValue> roleFactory)
  {
    mySymbolVariable = symbolVariable;
    myMethodBodyLocalVariable = methodBodyLocalVariable;
    myFrameSubstitution = frameSubstitution;
    myIlIndex = ilIndex;
    myFrame = frame;
    myRoleFactory = roleFactory;
    myValue = this.CreateCachedValue(roleFactory.IsValid);
  }

  /// <summary>
  /// Applies the frame's generic substitution to the method body's local type. For example, a local
  /// of type List&lt;T&gt; in a frame where T is int becomes List&lt;int&gt;. The result is null if
  /// the local or its type is missing.
  /// </summary>
  public IMetadataTypeLite DeclaredType =>
    myMethodBodyLocalVariable?.Type?.SubstituteGenericArguments(myFrameSubstitution).ToLite();

  public string DefaultName => mySymbolVariable?.Name ?? ValueReferenceNamingUtil.GetNameForIndexedLocal(myIlIndex);

  public ICorValue GetValueNoCache(IValueFetchOptions options)
  {
    // Locals can only be read through an IL frame; any other frame raises a local-variable read
    // error.
    if (myFrame.Frame is not ICorIlFrame ilFrame)
      throw ValueErrors.LocalVariableReadError("The frame is not IL frame");

    return ilFrame.GetLocalVariable(myIlIndex);
  }

  public ICorValue GetValue(IValueFetchOptions options) => myValue.Get(options);

  /// <summary>
  /// Always reports writable; writes go through SetValue.
  /// </summary>
  public bool IsWriteable => true;

  public void ResetCache() => myValue.Reset();

  public void SetValue(ICorValue value, IValueFetchOptions options)
  {
    // Reads the slot without the cache so the copy lands in the current live value rather than a
    // stale one.
    var oldValue = GetValueNoCache(options).Value;
    value.Value.CopyTo(oldValue);

    // Resetting forces the next GetValue to fetch the updated value from the frame.
    myValue.Reset();
  }

  public ValueOriginKind OriginKind => ValueOriginKind.Normal;

  public ValueFlags DefaultFlags => ValueFlags.CanSetValue;

  public IStackFrame OriginatingFrame => myFrame;

  public IValueRole GetPrimaryRole(IValueFetchOptions options) => myRoleFactory.GetPrimaryRole(this, options);

  public IDebuggerHierarchyObject Parent => myFrame;
}
