/*
 * Declares the roles through which a debuggee value is viewed, as a primitive, string, null, array
 * or object, along with flags and origin kinds describing a value. A role factory chooses the
 * primary role for a reference and tells whether a raw value is valid.
 */
using System;
using System.Collections.Generic;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Backend.Values.ValueRoles
{
  /// <summary>
  /// Flags combine bitwise: for example, CanSetValue | IsStatic is 5.
  /// </summary>
  [Flags]
  public enum ValueFlags
  {
    None = 0,
    CanSetValue = 1,
    IsReadOnly = 2,
    IsStatic = 4,
    IsError = 8,
  }

  public enum ValueOriginKind
  {
    Normal,
    Context,
    Argument,
    Local,
    Field,
    Property,
    ReturnValue,
    Synthetic,
  }

  public interface IValueRole
  {
  }

  public interface IPrimitiveValueRole : IValueRole
  {
    object GetPrimitive();
  }

  public interface IStringValueRole : IValueRole
  {
    string GetString();
    // The string as an object: its members are reached as any object's.
    IValueRole AsObject();
  }

  public interface INullValueRole : IValueRole
  {
  }

  public interface IArrayValueRole<TValue> : IValueRole
  {
    /// <summary>
    /// One length for each array dimension.
    /// </summary>
    int[] Dimensions { get; }
    IMetadataTypeLite ElementType { get; }
    IEnumerable<IValueReference<TValue>> GetElementReferences();
  }

  public interface IObjectValueRole<TValue> : IValueRole
  {
    IValueReference<TValue> ValueReference { get; }
    IMetadataTypeLite Type { get; }
    IReifiedType ReifiedType { get; }
    /// <summary>
    /// Nullable: null means the object has no id to report.
    /// </summary>
    long? UniqueId { get; }
    /// <summary>
    /// Base-class fields are only included when includeBase is true.
    /// </summary>
    IEnumerable<IFieldValueReference<TValue>> GetInstanceFieldReferences(bool includeBase = false);
    IValueReference<TValue> GetInstancePropertyReference(string name, bool includeBase);
    IEnumerable<IValueReference<TValue>> ReadValueAsArrayBlob(Type elementType, int length, IValueFetchOptions options);
  }

  public interface IValueRoleFactory<TValue>
  {
    IValueRole GetPrimaryRole(IValueReference<TValue> reference, IValueFetchOptions options);
    bool IsValid(TValue value);
  }
}
