/*
 * Adapts the JetBrains metadata reader's type and method objects to the slim views in
 * MetadataLite.API. Most type facts come from the class-type info behind the wrapped type. A type
 * that is not an IMetadataClassType has no such info, so it falls back to defaults: token -1, not
 * a value type, no attributes and element code Object. The ToLite extensions are the entry points
 * that wrap reader objects.
 */
using System;
using System.Reflection.Metadata;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.MetadataLite.JetMetadataLite
{
  public class JetMetadataTypeLite(IMetadataType metadataType) : IMetadataTypeLite, IEquatable<JetMetadataTypeLite>
  {
    public IMetadataType MetadataType { get; } = metadataType;

    private IMetadataTypeInfo TypeInfo => (MetadataType as IMetadataClassType)?.Type;

    public string FullName => MetadataType.FullName;

    /// <summary>
    /// -1 stands for a type that has no class-type info.
    /// </summary>
    public int MetadataToken => TypeInfo is { } info ? (int) info.Token.Value : -1;

    public bool IsValueType => TypeInfo?.IsValueType ?? false;

    public IMetadataCustomAttribute[] CustomAttributes => TypeInfo?.CustomAttributes ?? Array.Empty<IMetadataCustomAttribute>();

    /// <summary>
    /// The code is chosen by the type info's full name, not the wrapped type's, so a non-class type
    /// maps to Object. Object is also the result for every class not listed, including
    /// System.Object itself.
    /// </summary>
    public PrimitiveTypeCode ElementType => TypeInfo?.FullName switch
    {
      "System.Boolean" => PrimitiveTypeCode.Boolean,
      "System.Char" => PrimitiveTypeCode.Char,
      "System.SByte" => PrimitiveTypeCode.SByte,
      "System.Byte" => PrimitiveTypeCode.Byte,
      "System.Int16" => PrimitiveTypeCode.Int16,
      "System.UInt16" => PrimitiveTypeCode.UInt16,
      "System.Int32" => PrimitiveTypeCode.Int32,
      "System.UInt32" => PrimitiveTypeCode.UInt32,
      "System.Int64" => PrimitiveTypeCode.Int64,
      "System.UInt64" => PrimitiveTypeCode.UInt64,
      "System.Single" => PrimitiveTypeCode.Single,
      "System.Double" => PrimitiveTypeCode.Double,
      "System.IntPtr" => PrimitiveTypeCode.IntPtr,
      "System.UIntPtr" => PrimitiveTypeCode.UIntPtr,
      "System.String" => PrimitiveTypeCode.String,
      "System.Void" => PrimitiveTypeCode.Void,
      "System.TypedReference" => PrimitiveTypeCode.TypedReference,
      _ => PrimitiveTypeCode.Object,
    };

    /// <summary>
    /// A constructed generic type such as List&lt;int&gt; is rebuilt from its type info with no
    /// arguments. A type without arguments, or one that is not a class type, is returned as its own
    /// definition.
    /// </summary>
    public IMetadataTypeLite GetGenericTypeDefinition() =>
      MetadataType is IMetadataClassType { Arguments.Length: > 0 } classType
        ? new JetMetadataTypeLite(MetadataTypeFactory.CreateClassType(classType.Type))
        : this;

    /// <summary>
    /// Equality and hashing use the full name only, so two distinct wrapper objects with the same
    /// FullName are equal and hash alike.
    /// </summary>
    public bool Equals(JetMetadataTypeLite other) => other != null && FullName == other.FullName;
    public override bool Equals(object obj) => Equals(obj as JetMetadataTypeLite);
    public override int GetHashCode() => FullName?.GetHashCode() ?? 0;
    public override string ToString() => FullName;
  }

  /// <summary>
  /// DeclaringType is optional and may be null. When it is given, FormatAsStackTrace prefers it
  /// over the method's own declaring type.
  /// </summary>
  public class JetMetadataMethodLite(IMetadataMethod method, IMetadataClassType declaringType = null) : IMetadataMethodLite
  {
    public IMetadataMethod Method { get; } = method;
    public IMetadataClassType DeclaringType { get; } = declaringType;
    public string Name => Method.Name;
    public uint MetadataToken => Method.Token.Value;
    public bool HasCustomAttribute(string attributeTypeName) => Method.HasCustomAttribute(attributeTypeName);
    public override string ToString() => Name;
  }

  public static class JetMetadataLiteEx
  {
    /// <summary>
    /// A null type gives null, but the method overload has no such check and always creates a
    /// wrapper.
    /// </summary>
    public static JetMetadataTypeLite ToLite(this IMetadataType type) => type == null ? null : new JetMetadataTypeLite(type);

    public static JetMetadataMethodLite ToLite(this IMetadataMethod method, IMetadataClassType declaringType) => new(method, declaringType);
  }
}
