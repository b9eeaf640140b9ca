/*
 * Declares the slim type and method views that debugger code reads metadata through, along with
 * extension helpers over the type view. The helpers derive their answers from ElementType,
 * IsValueType and CustomAttributes, so an implementation only has to supply those members.
 * ToPrimitiveType turns an element code back into the matching runtime Type.
 */
using System;
using System.Linq;
using System.Reflection.Metadata;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.MetadataLite.API
{
  public interface IMetadataTypeLite
  {
    string FullName { get; }
    int MetadataToken { get; }
    bool IsValueType { get; }
    PrimitiveTypeCode ElementType { get; }
    IMetadataCustomAttribute[] CustomAttributes { get; }
    IMetadataTypeLite GetGenericTypeDefinition();
  }

  public interface IMetadataMethodLite
  {
    string Name { get; }
    uint MetadataToken { get; }
    bool HasCustomAttribute(string attributeTypeName);
  }

  public static class MetadataTypeLiteEx
  {
    /// <summary>
    /// Every code other than Object, String, TypedReference and Void counts as primitive.
    /// JetMetadataTypeLite reports Object for any type missing from its name table, so user structs
    /// and classes are not primitive.
    /// </summary>
    public static bool IsPrimitive(this IMetadataTypeLite type) =>
      type.ElementType is not (PrimitiveTypeCode.Object or PrimitiveTypeCode.String or PrimitiveTypeCode.TypedReference or PrimitiveTypeCode.Void);

    public static bool IsRuntimeValueType(this IMetadataTypeLite type) => type.IsValueType;

    /// <summary>
    /// An attribute matches on either its type name or the declaring type of the constructor it
    /// used. Because of the null-conditional, an attribute with no resolved constructor is judged
    /// by its name alone.
    /// </summary>
    public static bool HasCustomAttribute(this IMetadataTypeLite type, string attributeTypeName) =>
      type.CustomAttributes.Any(a => a.AttributeTypeName == attributeTypeName || a.UsedConstructor?.DeclaringType.FullName == attributeTypeName);

    public static PrimitiveTypeCode GetMetadataElementType(this IMetadataTypeLite type) => type.ElementType;

    /// <summary>
    /// Returns the same instance; nothing is unwrapped here.
    /// </summary>
    public static IMetadataTypeLite UnwrapUnderlyingType(this IMetadataTypeLite type) => type;

    /// <summary>
    /// Covers the fourteen codes that IsPrimitive accepts: the numeric codes, Boolean, Char and the
    /// two pointer-sized codes. String, Object, Void, TypedReference and any other value throw, so
    /// a type that passes IsPrimitive maps without throwing.
    /// </summary>
    public static Type ToPrimitiveType(this PrimitiveTypeCode code) => code switch
    {
      PrimitiveTypeCode.Boolean => typeof(bool),
      PrimitiveTypeCode.Char => typeof(char),
      PrimitiveTypeCode.SByte => typeof(sbyte),
      PrimitiveTypeCode.Byte => typeof(byte),
      PrimitiveTypeCode.Int16 => typeof(short),
      PrimitiveTypeCode.UInt16 => typeof(ushort),
      PrimitiveTypeCode.Int32 => typeof(int),
      PrimitiveTypeCode.UInt32 => typeof(uint),
      PrimitiveTypeCode.Int64 => typeof(long),
      PrimitiveTypeCode.UInt64 => typeof(ulong),
      PrimitiveTypeCode.Single => typeof(float),
      PrimitiveTypeCode.Double => typeof(double),
      PrimitiveTypeCode.IntPtr => typeof(IntPtr),
      PrimitiveTypeCode.UIntPtr => typeof(UIntPtr),
      _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Not a primitive type"),
    };
  }
}
