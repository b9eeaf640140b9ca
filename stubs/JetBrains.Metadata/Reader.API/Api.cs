// Stand-in for the maker's metadata reader library (JetBrains.Metadata.Reader.API): only the API this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;

namespace JetBrains.Metadata.Reader.API
{
  public enum MetadataTokenType : uint
  {
    Module = 0x00000000, TypeRef = 0x01000000, TypeDef = 0x02000000, FieldDef = 0x04000000, MethodDef = 0x06000000,
    ParamDef = 0x08000000, InterfaceImpl = 0x09000000, MemberRef = 0x0a000000, CustomAttribute = 0x0c000000,
    Permission = 0x0e000000, Signature = 0x11000000, Event = 0x14000000, Property = 0x17000000, ModuleRef = 0x1a000000,
    TypeSpec = 0x1b000000, Assembly = 0x20000000, AssemblyRef = 0x23000000, File = 0x26000000, ExportedType = 0x27000000,
    ManifestResource = 0x28000000, GenericParam = 0x2a000000, MethodSpec = 0x2b000000, GenericParamConstraint = 0x2c000000,
    String = 0x70000000
  }

  public readonly struct MetadataToken : IEquatable<MetadataToken>
  {
    public MetadataToken(uint value) { Value = value; }
    public MetadataToken(int value) : this((uint) value) { }
    public uint Value { get; }
    public MetadataTokenType Table => (MetadataTokenType) (Value & 0xFF000000);
    public EntityHandle Handle => MetadataTokens.EntityHandle((int) Value);
    public static explicit operator MetadataToken(uint value) => new(value);
    public static MetadataToken Of(EntityHandle handle) => new(MetadataTokens.GetToken(handle));
    public bool Equals(MetadataToken other) => Value == other.Value;
    public override bool Equals(object obj) => obj is MetadataToken t && Equals(t);
    public override int GetHashCode() => (int) Value;
    public override string ToString() => $"0x{Value:X8}";
  }

  public readonly record struct AssemblyId(string Name, Guid Mvid)
  {
    public override string ToString() => $"{Name} ({Mvid})";
  }

  public interface IMetadataEntity
  {
    IMetadataAssembly Assembly { get; }
  }

  public interface IMetadataAssembly : IMetadataEntity
  {
    AssemblyId Id { get; }
    AssemblyNameInfo AssemblyName { get; }
    IMetadataAssemblyInternals Internals { get; }
    IMetadataTypeInfo[] GetTypes();
    IMetadataTypeInfo GetTypeInfoFromQualifiedName(string qualifiedName);
    IMetadataCustomAttribute[] CustomAttributes { get; }
  }

  public interface IMetadataAssemblyInternals : IMetadataEntity
  {
    MethodSpecification GetMethodFromToken(MetadataToken token, TypeDecodeContext context = null);
    IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token);
    IMetadataTypeInfo GetTypeInfoFromQualifiedName(string qualifiedName);
  }

  public interface IMetadataCustomAttribute
  {
    IMetadataMethod UsedConstructor { get; }
    string AttributeTypeName { get; }
    MetadataAttributeValue[] ConstructorArguments { get; }
  }

  public sealed record MetadataAttributeValue(IMetadataType Type, object Value);

  public interface IMetadataMember : IMetadataEntity
  {
    string Name { get; }
    MetadataToken Token { get; }
    IMetadataTypeInfo DeclaringType { get; }
    IMetadataCustomAttribute[] CustomAttributes { get; }
    bool HasCustomAttribute(string attributeTypeName);
  }

  public interface IMetadataTypeInfo : IMetadataMember
  {
    string NamespaceName { get; }
    string FullyQualifiedName { get; }
    string FullName { get; }
    IMetadataTypeParameter[] TypeParameters { get; }
    IMetadataClassType Base { get; }
    IMetadataClassType[] Interfaces { get; }
    bool IsValueType { get; }
    IMetadataMethod[] GetMethods();
    IMetadataField[] GetFields();
    IMetadataTypeInfo[] GetNestedTypes();
  }

  public interface IMetadataMethod : IMetadataMember
  {
    IMetadataTypeParameter[] TypeParameters { get; }
    IMetadataParameter[] Parameters { get; }
    IMetadataType ReturnType { get; }
    bool IsStatic { get; }
    bool IsSpecialName { get; }
    bool IsClassConstructor();
    IList<MethodSpecification> ImplementedMethods { get; }
    IMethodBody GetMethodBody();
  }

  public interface IMetadataParameter
  {
    string Name { get; }
    int Index { get; }
    IMetadataType Type { get; }
  }

  public interface IMetadataField : IMetadataMember
  {
    IMetadataType Type { get; }
    bool IsStatic { get; }
  }

  public interface IMetadataTypeParameter
  {
    string Name { get; }
    int Index { get; }
    IMetadataMethod MethodOwner { get; }
  }

  public interface IMetadataType
  {
    string FullName { get; }
  }

  public interface IMetadataClassType : IMetadataType
  {
    IMetadataTypeInfo Type { get; }
    IMetadataType[] Arguments { get; }
  }

  public interface IMetadataArrayType : IMetadataType
  {
    IMetadataType ElementType { get; }
    int Rank { get; }
    bool IsVector { get; }
  }

  public interface IMetadataPointerType : IMetadataType
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataReferenceType : IMetadataType
  {
    IMetadataType Type { get; }
  }

  public interface IMetadataTypeParameterReferenceType : IMetadataType
  {
    IMetadataTypeParameter TypeParameter { get; }
  }

  public interface IMethodBody
  {
    byte[] ILBytes { get; }
    IMethodBodyExceptionHandler[] ExceptionHandlers { get; }
    IMethodBodyLocalVariable[] LocalVariables { get; }
  }

  public interface IMethodBodyExceptionHandler
  {
    int TryLength { get; }
    int HandlerOffset { get; }
    int HandlerLength { get; }
  }

  public interface IMethodBodyLocalVariable
  {
    int Index { get; }
    IMetadataType Type { get; }
  }

  public sealed class MethodSpecification
  {
    public MethodSpecification(IMetadataMethod method, IMetadataClassType ownerType, IMetadataType[] methodArguments = null)
    {
      Method = method;
      OwnerType = ownerType;
      MethodArguments = methodArguments ?? [];
    }

    public IMetadataMethod Method { get; }
    public IMetadataClassType OwnerType { get; }
    public IMetadataType[] MethodArguments { get; }

    public override string ToString() =>
      $"{OwnerType?.FullName}.{Method?.Name}" + (MethodArguments.Length > 0 ? $"[{string.Join(",", MethodArguments.Select(a => a.FullName))}]" : "");
  }

  public sealed class TypeDecodeContext
  {
    public TypeDecodeContext(IMetadataTypeParameter[] typeParameters, IMetadataTypeParameter[] methodParameters)
    {
      TypeParameters = typeParameters ?? [];
      MethodParameters = methodParameters ?? [];
    }

    public IMetadataTypeParameter[] TypeParameters { get; }
    public IMetadataTypeParameter[] MethodParameters { get; }

    public static TypeDecodeContext CreateContextFromMethod(IMetadataMethod method) =>
      new(method.DeclaringType?.TypeParameters, method.TypeParameters);

    public static TypeDecodeContext CreateContextFromType(IMetadataTypeInfo type) => new(type?.TypeParameters, null);
  }

  public static class MetadataTypeFactory
  {
    public static IMetadataClassType CreateClassType(IMetadataTypeInfo type, params IMetadataType[] arguments) =>
      new MetadataClassType(type, arguments);

    public static IMetadataArrayType CreateArrayType(IMetadataType elementType, int rank = 1, bool isVector = true) =>
      new MetadataArrayType(elementType, rank, isVector && rank == 1);

    public static IMetadataPointerType CreatePointerType(IMetadataType type) => new MetadataPointerType(type);
  }

  public static class MetadataEx
  {
    public static IMetadataType SubstituteGenericArguments(this IMetadataType type,
      IDictionary<IMetadataTypeParameter, IMetadataType> substitution)
    {
      if (substitution == null || substitution.Count == 0) return type;
      switch (type)
      {
        case IMetadataTypeParameterReferenceType p:
          return substitution.TryGetValue(p.TypeParameter, out var s) ? s : type;
        case IMetadataClassType c when c.Arguments.Length > 0:
          return new MetadataClassType(c.Type, c.Arguments.Select(a => a.SubstituteGenericArguments(substitution)).ToArray());
        case IMetadataArrayType a:
          return new MetadataArrayType(a.ElementType.SubstituteGenericArguments(substitution), a.Rank, a.IsVector);
        case IMetadataPointerType p:
          return new MetadataPointerType(p.Type.SubstituteGenericArguments(substitution));
        case IMetadataReferenceType r:
          return new MetadataReferenceType(r.Type.SubstituteGenericArguments(substitution));
        default:
          return type;
      }
    }

    public static IMetadataType[] GetGenericArgumentsForType(this IMetadataType type) =>
      (type as IMetadataClassType)?.Arguments ?? [];

    public static IMetadataClassType GetGenericTypeDefinition(this IMetadataClassType type) => new MetadataClassType(type.Type, []);

    public static IMetadataClassType ToClassType(this IMetadataTypeInfo type) =>
      type == null ? null : new MetadataClassType(type, type.TypeParameters.Select(p => (IMetadataType) new MetadataTypeParameterReferenceType(p)).ToArray());

    public static bool HasAttributeOfTypes(this IMetadataMember member, params Type[] types) =>
      types.Any(t => member.HasCustomAttribute(t.FullName));

    private static readonly Dictionary<string, string> ourKeywords = new()
    {
      ["System.Void"] = "void", ["System.Boolean"] = "bool", ["System.Char"] = "char", ["System.SByte"] = "sbyte",
      ["System.Byte"] = "byte", ["System.Int16"] = "short", ["System.UInt16"] = "ushort", ["System.Int32"] = "int",
      ["System.UInt32"] = "uint", ["System.Int64"] = "long", ["System.UInt64"] = "ulong", ["System.Single"] = "float",
      ["System.Double"] = "double", ["System.Decimal"] = "decimal", ["System.String"] = "string", ["System.Object"] = "object",
      ["System.IntPtr"] = "nint", ["System.UIntPtr"] = "nuint"
    };

    public static string RenderToCSharp(this IMetadataType type, bool withNamespace = false)
    {
      switch (type)
      {
        case IMetadataClassType c:
          var info = c.Type;
          if (ourKeywords.TryGetValue(info.FullyQualifiedName, out var keyword)) return keyword;
          if (info.FullyQualifiedName == "System.Nullable`1" && c.Arguments.Length == 1)
            return c.Arguments[0].RenderToCSharp(withNamespace) + "?";
          return RenderTypeInfo(info, c.Arguments, c.Arguments.Length, withNamespace);
        case IMetadataArrayType a:
          return a.ElementType.RenderToCSharp(withNamespace) + "[" + new string(',', a.Rank - 1) + "]";
        case IMetadataPointerType p:
          return p.Type.RenderToCSharp(withNamespace) + "*";
        case IMetadataReferenceType r:
          return "ref " + r.Type.RenderToCSharp(withNamespace);
        case null:
          return "?";
        default:
          return type.FullName;
      }
    }

    private static string RenderTypeInfo(IMetadataTypeInfo info, IMetadataType[] args, int count, bool withNamespace)
    {
      var name = info.Name;
      var tick = name.IndexOf('`');
      var own = tick < 0 ? 0 : int.Parse(name.Substring(tick + 1));
      if (tick >= 0) name = name.Substring(0, tick);
      var prefix = info.DeclaringType != null ? RenderTypeInfo(info.DeclaringType, args, count - own, withNamespace) + "." :
        withNamespace && info.NamespaceName.Length > 0 ? info.NamespaceName + "." : "";
      if (own > 0 && count >= own && args.Length >= count)
        name += "<" + string.Join(", ", args.Skip(count - own).Take(own).Select(a => a.RenderToCSharp(withNamespace))) + ">";
      return prefix + name;
    }
  }

  public static class MetadataUtil
  {
    public static string FormatTypeNameClrStyle(IMetadataType type) => type?.FullName;

    public static IMetadataTypeInfo GetTypeInfoForMetadataType(IMetadataType type) => (type as IMetadataClassType)?.Type;

    public static bool VerifyMethodSpecification(MethodSpecification spec) =>
      spec?.Method != null && spec.OwnerType != null && spec.MethodArguments.Length == spec.Method.TypeParameters.Length;

    public static bool IsCompilerGenerated(MethodSpecification spec)
    {
      var method = spec?.Method;
      if (method == null) return false;
      const string attr = "System.Runtime.CompilerServices.CompilerGeneratedAttribute";
      return method.HasCustomAttribute(attr) || method.DeclaringType?.HasCustomAttribute(attr) == true;
    }

    public static bool IsPropertyOrOperatorMethod(MethodSpecification spec)
    {
      var method = spec?.Method;
      return method != null && method.IsSpecialName &&
             (method.Name.StartsWith("get_") || method.Name.StartsWith("set_") || method.Name.StartsWith("op_"));
    }
  }
}
