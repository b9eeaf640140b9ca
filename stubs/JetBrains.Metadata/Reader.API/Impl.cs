// Stand-in for the maker's metadata reader library (JetBrains.Metadata.Reader.API): a plain implementation over System.Reflection.Metadata reading real assembly files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Threading;

namespace JetBrains.Metadata.Reader.API
{
  public class MetadataAssembly : IMetadataAssembly, IMetadataAssemblyInternals, IDisposable
  {
    private static readonly ConcurrentDictionary<string, MetadataAssembly> ourByPath = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] ourCorLibNames = ["System.Private.CoreLib", "System.Runtime", "mscorlib", "netstandard"];
    private readonly PEReader myPe;
    private readonly ConcurrentDictionary<int, object> myEntities = new();
    private readonly ConcurrentDictionary<string, IMetadataTypeInfo> myByName = new();
    private Dictionary<string, TypeDefinitionHandle> myTopLevel;
    private IMetadataTypeInfo[] myTypes;
    private IMetadataCustomAttribute[] myAttributes;
    internal readonly Provider TypeProvider;

    public MetadataAssembly(Stream stream, string location)
    {
      myPe = new PEReader(stream);
      Reader = myPe.GetMetadataReader();
      Location = location;
      TypeProvider = new Provider(this);
      var module = Reader.GetModuleDefinition();
      AssemblyName = Reader.IsAssembly ? Reader.GetAssemblyDefinition().GetAssemblyNameInfo() : new AssemblyNameInfo(Reader.GetString(module.Name));
      Id = new AssemblyId(AssemblyName.Name, Reader.GetGuid(module.Mvid));
    }

    public static MetadataAssembly Load(string path) =>
      ourByPath.GetOrAdd(Path.GetFullPath(path), p => new MetadataAssembly(File.OpenRead(p), p));

    public MetadataReader Reader { get; }
    public PEReader PEReader => myPe;
    public AssemblyId Id { get; }
    public AssemblyNameInfo AssemblyName { get; }
    public string Location { get; }
    public IMetadataAssemblyInternals Internals => this;
    public IMetadataAssembly Assembly => this;
    public Func<AssemblyNameInfo, IMetadataAssembly> Resolver { get; set; }

    public IMetadataCustomAttribute[] CustomAttributes =>
      myAttributes ??= Reader.IsAssembly ? GetAttributes(Reader.GetAssemblyDefinition().GetCustomAttributes()) : [];

    public IMetadataTypeInfo[] GetTypes() => myTypes ??= Reader.TypeDefinitions
      .Where(h => Reader.GetString(Reader.GetTypeDefinition(h).Name) != "<Module>").Select(GetTypeInfo).ToArray();

    public IMetadataTypeInfo GetTypeInfoFromQualifiedName(string qualifiedName)
    {
      var parts = qualifiedName.Split('+');
      var dot = parts[0].LastIndexOf('.');
      var type = FindType(dot < 0 ? "" : parts[0].Substring(0, dot), parts[0].Substring(dot + 1));
      for (var i = 1; i < parts.Length && type != null; i++)
        type = type.GetNestedTypes().FirstOrDefault(n => n.Name == parts[i]);
      return type;
    }

    public IMetadataTypeInfo GetTypeInfoFromToken(MetadataToken token) => token.Table switch
    {
      MetadataTokenType.TypeDef => GetTypeInfo((TypeDefinitionHandle) token.Handle),
      MetadataTokenType.TypeRef => ResolveReference((TypeReferenceHandle) token.Handle),
      _ => (GetTypeFromToken(token) as IMetadataClassType)?.Type
    };

    public IMetadataType GetTypeFromToken(MetadataToken token, TypeDecodeContext context = null) =>
      DecodeType(token.Handle, context);

    public MethodSpecification GetMethodFromToken(MetadataToken token, TypeDecodeContext context = null)
    {
      var handle = token.Handle;
      switch (handle.Kind)
      {
        case HandleKind.MethodDefinition:
          var method = GetMethod((MethodDefinitionHandle) handle);
          return new MethodSpecification(method, method.DeclaringType.ToClassType(),
            method.TypeParameters.Select(p => (IMetadataType) new MetadataTypeParameterReferenceType(p)).ToArray());
        case HandleKind.MemberReference:
          var reference = Reader.GetMemberReference((MemberReferenceHandle) handle);
          var owner = reference.Parent.Kind == HandleKind.MethodDefinition
            ? GetMethod((MethodDefinitionHandle) reference.Parent).DeclaringType.ToClassType()
            : DecodeType(reference.Parent, context) as IMetadataClassType;
          var signature = reference.DecodeMethodSignature(TypeProvider, context);
          var name = Reader.GetString(reference.Name);
          var target = owner?.Type.GetMethods().FirstOrDefault(m => m.Name == name && Matches(m, signature))
                       ?? new MetadataMethod(this, owner?.Type, name, signature);
          return new MethodSpecification(target, owner,
            target.TypeParameters.Select(p => (IMetadataType) new MetadataTypeParameterReferenceType(p)).ToArray());
        case HandleKind.MethodSpecification:
          var spec = Reader.GetMethodSpecification((MethodSpecificationHandle) handle);
          var generic = GetMethodFromToken(MetadataToken.Of(spec.Method), context);
          return new MethodSpecification(generic.Method, generic.OwnerType, spec.DecodeSignature(TypeProvider, context).ToArray());
        default:
          return null;
      }
    }

    public void Dispose() => myPe.Dispose();
    public override string ToString() => AssemblyName.FullName;

    private static bool Matches(IMetadataMethod method, MethodSignature<IMetadataType> signature) =>
      method.TypeParameters.Length == signature.GenericParameterCount && method.Parameters.Length == signature.ParameterTypes.Length &&
      method.Parameters.Select(p => Shape(p.Type)).SequenceEqual(signature.ParameterTypes.Select(Shape)) &&
      Shape(method.ReturnType) == Shape(signature.ReturnType);

    // Compares signatures by their type names, with generic parameters by position only.
    private static string Shape(IMetadataType type) => type switch
    {
      IMetadataTypeParameterReferenceType p => (p.TypeParameter.MethodOwner != null ? "!!" : "!") + p.TypeParameter.Index,
      IMetadataClassType c => c.Type.FullyQualifiedName + (c.Arguments.Length > 0 ? "<" + string.Join(",", c.Arguments.Select(Shape)) + ">" : ""),
      IMetadataArrayType a => Shape(a.ElementType) + "[" + a.Rank + "]",
      IMetadataPointerType p => Shape(p.Type) + "*",
      IMetadataReferenceType r => Shape(r.Type) + "&",
      _ => type?.FullName
    };

    internal T Cached<T>(EntityHandle handle, Func<T> create) => (T) myEntities.GetOrAdd(MetadataTokens.GetToken(handle), _ => create());

    internal IMetadataTypeInfo GetTypeInfo(TypeDefinitionHandle handle) => Cached(handle, () =>
    {
      var attributes = Reader.GetTypeDefinition(handle).Attributes;
      return (attributes & (TypeAttributes.Import | TypeAttributes.Interface)) == TypeAttributes.Import
        ? new ComMetadataTypeInfo(this, handle)
        : new MetadataTypeInfo(this, handle);
    });

    internal MetadataMethod GetMethod(MethodDefinitionHandle handle) => Cached(handle, () => new MetadataMethod(this, handle));
    internal IMetadataField GetField(FieldDefinitionHandle handle) => Cached(handle, () => (IMetadataField) new MetadataField(this, handle));

    internal IMetadataType DecodeType(EntityHandle handle, TypeDecodeContext context) => handle.Kind switch
    {
      HandleKind.TypeDefinition => new MetadataClassType(GetTypeInfo((TypeDefinitionHandle) handle), []),
      HandleKind.TypeReference => new MetadataClassType(ResolveReference((TypeReferenceHandle) handle), []),
      HandleKind.TypeSpecification => Reader.GetTypeSpecification((TypeSpecificationHandle) handle).DecodeSignature(TypeProvider, context),
      _ => null
    };

    internal IMetadataCustomAttribute[] GetAttributes(CustomAttributeHandleCollection handles) =>
      handles.Select(h => (IMetadataCustomAttribute) new MetadataCustomAttribute(this, Reader.GetCustomAttribute(h))).ToArray();

    internal IMetadataTypeInfo ResolveReference(TypeReferenceHandle handle) => Cached(handle, () =>
    {
      var reference = Reader.GetTypeReference(handle);
      var ns = Reader.GetString(reference.Namespace);
      var name = Reader.GetString(reference.Name);
      var scope = reference.ResolutionScope;
      switch (scope.Kind)
      {
        case HandleKind.TypeReference:
          var outer = ResolveReference((TypeReferenceHandle) scope);
          return outer.GetNestedTypes().FirstOrDefault(n => n.Name == name) ?? new MetadataTypeInfo(ns, name, outer);
        case HandleKind.AssemblyReference:
          var assembly = ResolveAssembly(Reader.GetAssemblyReference((AssemblyReferenceHandle) scope).GetAssemblyNameInfo());
          return assembly?.GetTypeInfoFromQualifiedName(ns.Length > 0 ? ns + "." + name : name) ?? new MetadataTypeInfo(ns, name, null);
        default:
          return FindType(ns, name) ?? new MetadataTypeInfo(ns, name, null);
      }
    });

    internal IMetadataTypeInfo FindType(string ns, string name)
    {
      if (myTopLevel == null)
      {
        var map = new Dictionary<string, TypeDefinitionHandle>();
        foreach (var h in Reader.TypeDefinitions)
        {
          var def = Reader.GetTypeDefinition(h);
          if (!def.GetDeclaringType().IsNil) continue;
          map[Reader.GetString(def.Namespace) + "." + Reader.GetString(def.Name)] = h;
        }
        myTopLevel = map;
      }

      if (myTopLevel.TryGetValue(ns + "." + name, out var handle)) return GetTypeInfo(handle);
      foreach (var h in Reader.ExportedTypes)
      {
        var exported = Reader.GetExportedType(h);
        if (exported.Implementation.Kind != HandleKind.AssemblyReference || Reader.GetString(exported.Name) != name ||
            Reader.GetString(exported.Namespace) != ns) continue;
        var target = ResolveAssembly(Reader.GetAssemblyReference((AssemblyReferenceHandle) exported.Implementation).GetAssemblyNameInfo());
        return target?.GetTypeInfoFromQualifiedName(ns.Length > 0 ? ns + "." + name : name);
      }
      return null;
    }

    internal IMetadataAssembly ResolveAssembly(AssemblyNameInfo name)
    {
      if (Resolver != null) return Resolver(name);
      foreach (var dir in new[] { Path.GetDirectoryName(Location ?? ""), Path.GetDirectoryName(typeof(object).Assembly.Location) })
      {
        var path = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name.Name + ".dll");
        if (path != null && File.Exists(path)) return Load(path);
      }
      return null;
    }

    internal IMetadataType CorLibType(string name) => new MetadataClassType(myByName.GetOrAdd(name, _ =>
    {
      IMetadataTypeInfo found = null;
      if (!Reader.AssemblyReferences.Any() || FindType("System", "Object") != null) found = FindType("System", name);
      else
        foreach (var h in Reader.AssemblyReferences)
        {
          var reference = Reader.GetAssemblyReference(h).GetAssemblyNameInfo();
          if (!ourCorLibNames.Contains(reference.Name)) continue;
          found = ResolveAssembly(reference)?.GetTypeInfoFromQualifiedName("System." + name);
          break;
        }
      return found ?? new MetadataTypeInfo("System", name, null);
    }), []);

    internal sealed class Provider : ISignatureTypeProvider<IMetadataType, TypeDecodeContext>, ICustomAttributeTypeProvider<IMetadataType>
    {
      private readonly MetadataAssembly myAssembly;
      public Provider(MetadataAssembly assembly) { myAssembly = assembly; }

      public IMetadataType GetPrimitiveType(PrimitiveTypeCode typeCode) => myAssembly.CorLibType(typeCode.ToString());
      public IMetadataType GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => myAssembly.DecodeType(handle, null);
      public IMetadataType GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => myAssembly.DecodeType(handle, null);
      public IMetadataType GetTypeFromSpecification(MetadataReader reader, TypeDecodeContext context, TypeSpecificationHandle handle, byte rawTypeKind) =>
        myAssembly.DecodeType(handle, context);
      public IMetadataType GetSZArrayType(IMetadataType elementType) => new MetadataArrayType(elementType, 1, true);
      public IMetadataType GetArrayType(IMetadataType elementType, ArrayShape shape) => new MetadataArrayType(elementType, shape.Rank, false);
      public IMetadataType GetByReferenceType(IMetadataType elementType) => new MetadataReferenceType(elementType);
      public IMetadataType GetPointerType(IMetadataType elementType) => new MetadataPointerType(elementType);
      public IMetadataType GetGenericInstantiation(IMetadataType genericType, ImmutableArray<IMetadataType> typeArguments) =>
        new MetadataClassType(((IMetadataClassType) genericType).Type, typeArguments.ToArray());
      public IMetadataType GetGenericTypeParameter(TypeDecodeContext context, int index) => Parameter(context?.TypeParameters, index, false);
      public IMetadataType GetGenericMethodParameter(TypeDecodeContext context, int index) => Parameter(context?.MethodParameters, index, true);
      public IMetadataType GetFunctionPointerType(MethodSignature<IMetadataType> signature) => myAssembly.CorLibType("IntPtr");
      public IMetadataType GetModifiedType(IMetadataType modifier, IMetadataType unmodifiedType, bool isRequired) => unmodifiedType;
      public IMetadataType GetPinnedType(IMetadataType elementType) => new PinnedType(elementType);
      public IMetadataType GetSystemType() => myAssembly.CorLibType("Type");
      public bool IsSystemType(IMetadataType type) => type.FullName == "System.Type";

      public IMetadataType GetTypeFromSerializedName(string name)
      {
        var comma = name.IndexOf(',');
        var typeName = comma < 0 ? name : name.Substring(0, comma);
        var info = myAssembly.GetTypeInfoFromQualifiedName(typeName);
        if (info == null && comma >= 0)
          info = myAssembly.ResolveAssembly(AssemblyNameInfo.Parse(name.AsSpan(comma + 1).Trim()))?.GetTypeInfoFromQualifiedName(typeName);
        var dot = typeName.LastIndexOf('.');
        return new MetadataClassType(info ?? new MetadataTypeInfo(dot < 0 ? "" : typeName.Substring(0, dot), typeName.Substring(dot + 1), null), []);
      }

      public PrimitiveTypeCode GetUnderlyingEnumType(IMetadataType type)
      {
        var field = (type as IMetadataClassType)?.Type.GetFields().FirstOrDefault(f => !f.IsStatic);
        var name = (field?.Type as IMetadataClassType)?.Type.Name;
        return name != null && Enum.TryParse<PrimitiveTypeCode>(name, out var code) ? code : PrimitiveTypeCode.Int32;
      }

      private static IMetadataType Parameter(IMetadataTypeParameter[] parameters, int index, bool method) =>
        new MetadataTypeParameterReferenceType(parameters != null && index < parameters.Length
          ? parameters[index]
          : new MetadataTypeParameter((method ? "!!" : "!") + index, index, null));
    }
  }

  internal sealed record PinnedType(IMetadataType Type) : IMetadataType
  {
    public string FullName => Type.FullName;
  }

  public class MetadataTypeInfo : IMetadataTypeInfo
  {
    private readonly MetadataAssembly myAssembly;
    private readonly TypeDefinitionHandle myHandle;
    private IMetadataTypeParameter[] myTypeParameters;
    private IMetadataClassType myBase;
    private IMetadataClassType[] myInterfaces;
    private IMetadataMethod[] myMethods;
    private IMetadataField[] myFields;
    private IMetadataTypeInfo[] myNested;
    private IMetadataCustomAttribute[] myAttributes;
    private bool myBaseDone;

    internal MetadataTypeInfo(MetadataAssembly assembly, TypeDefinitionHandle handle)
    {
      myAssembly = assembly;
      myHandle = handle;
      var def = Definition;
      Name = assembly.Reader.GetString(def.Name);
      var declaring = def.GetDeclaringType();
      DeclaringType = declaring.IsNil ? null : assembly.GetTypeInfo(declaring);
      NamespaceName = DeclaringType?.NamespaceName ?? assembly.Reader.GetString(def.Namespace);
    }

    // An unresolved type: only its name is known.
    internal MetadataTypeInfo(string ns, string name, IMetadataTypeInfo declaringType)
    {
      NamespaceName = declaringType?.NamespaceName ?? ns;
      Name = name;
      DeclaringType = declaringType;
    }

    private TypeDefinition Definition => myAssembly.Reader.GetTypeDefinition(myHandle);
    private TypeDecodeContext Context => TypeDecodeContext.CreateContextFromType(this);
    public IMetadataAssembly Assembly => myAssembly;
    public bool IsResolved => myAssembly != null;
    public string Name { get; }
    public string NamespaceName { get; }
    public IMetadataTypeInfo DeclaringType { get; }
    public MetadataToken Token => IsResolved ? MetadataToken.Of(myHandle) : default;

    public string FullyQualifiedName => DeclaringType != null ? DeclaringType.FullyQualifiedName + "+" + Name :
      NamespaceName.Length > 0 ? NamespaceName + "." + Name : Name;

    public string FullName => FullyQualifiedName;

    // Created once (even under races): decoded signatures and substitutions refer to these very objects.
    public IMetadataTypeParameter[] TypeParameters => LazyInitializer.EnsureInitialized(ref myTypeParameters, () => !IsResolved ? [] :
      Definition.GetGenericParameters().Select(h => myAssembly.Reader.GetGenericParameter(h))
        .Select(p => (IMetadataTypeParameter) new MetadataTypeParameter(myAssembly.Reader.GetString(p.Name), p.Index, null)).ToArray());

    public IMetadataClassType Base
    {
      get
      {
        if (!myBaseDone && IsResolved)
        {
          var handle = Definition.BaseType;
          myBase = handle.IsNil ? null : myAssembly.DecodeType(handle, Context) as IMetadataClassType;
          myBaseDone = true;
        }
        return myBase;
      }
    }

    public IMetadataClassType[] Interfaces => myInterfaces ??= !IsResolved ? [] : Definition.GetInterfaceImplementations()
      .Select(h => myAssembly.DecodeType(myAssembly.Reader.GetInterfaceImplementation(h).Interface, Context))
      .OfType<IMetadataClassType>().ToArray();

    public bool IsValueType => Base?.Type.FullyQualifiedName is var b && (b == "System.Enum" || b == "System.ValueType") &&
                               FullyQualifiedName != "System.Enum";

    public IMetadataMethod[] GetMethods() => myMethods ??= !IsResolved ? [] : Definition.GetMethods()
      .Select(h => (IMetadataMethod) myAssembly.GetMethod(h)).ToArray();

    public IMetadataField[] GetFields() => myFields ??= !IsResolved ? [] : Definition.GetFields().Select(myAssembly.GetField).ToArray();

    public IMetadataTypeInfo[] GetNestedTypes() => myNested ??= !IsResolved ? [] : Definition.GetNestedTypes()
      .Select(myAssembly.GetTypeInfo).ToArray();

    public IMetadataCustomAttribute[] CustomAttributes => myAttributes ??= !IsResolved ? [] : myAssembly.GetAttributes(Definition.GetCustomAttributes());
    public bool HasCustomAttribute(string attributeTypeName) => CustomAttributes.Any(a => a.AttributeTypeName == attributeTypeName);

    public override bool Equals(object obj) => ReferenceEquals(this, obj) ||
      !IsResolved && obj is MetadataTypeInfo { IsResolved: false } other && other.FullyQualifiedName == FullyQualifiedName;

    public override int GetHashCode() => FullyQualifiedName.GetHashCode();
    public override string ToString() => FullyQualifiedName;
  }

  public class ComMetadataTypeInfo : MetadataTypeInfo
  {
    internal ComMetadataTypeInfo(MetadataAssembly assembly, TypeDefinitionHandle handle) : base(assembly, handle) { }
    public IMetadataClassType[] ComInterfaces => Interfaces;
  }

  public sealed class MetadataMethod : IMetadataMethod
  {
    private readonly MetadataAssembly myAssembly;
    private readonly MethodDefinitionHandle myHandle;
    private MethodSignature<IMetadataType>? mySignature;
    private IMetadataTypeParameter[] myTypeParameters;
    private IMetadataParameter[] myParameters;
    private IMetadataCustomAttribute[] myAttributes;
    private IList<MethodSpecification> myImplemented;
    private IMethodBody myBody;

    internal MetadataMethod(MetadataAssembly assembly, MethodDefinitionHandle handle)
    {
      myAssembly = assembly;
      myHandle = handle;
      var def = Definition;
      Name = assembly.Reader.GetString(def.Name);
      DeclaringType = assembly.GetTypeInfo(def.GetDeclaringType());
      Attributes = def.Attributes;
    }

    // A method referenced from an assembly that could not be resolved: known by its reference signature only.
    internal MetadataMethod(MetadataAssembly assembly, IMetadataTypeInfo owner, string name, MethodSignature<IMetadataType> signature)
    {
      myAssembly = assembly;
      DeclaringType = owner;
      Name = name;
      mySignature = signature;
      myTypeParameters = Enumerable.Range(0, signature.GenericParameterCount)
        .Select(i => (IMetadataTypeParameter) new MetadataTypeParameter("!!" + i, i, this)).ToArray();
      if (!signature.Header.IsInstance) Attributes = MethodAttributes.Static;
    }

    private MethodDefinition Definition => myAssembly.Reader.GetMethodDefinition(myHandle);
    private bool IsDefinition => !myHandle.IsNil;
    public IMetadataAssembly Assembly => myAssembly;
    public string Name { get; }
    public MetadataToken Token => IsDefinition ? MetadataToken.Of(myHandle) : default;
    public IMetadataTypeInfo DeclaringType { get; }
    public MethodAttributes Attributes { get; }
    public bool IsStatic => (Attributes & MethodAttributes.Static) != 0;
    public bool IsSpecialName => (Attributes & MethodAttributes.SpecialName) != 0;
    public bool IsClassConstructor() => Name == ".cctor";

    public IMetadataTypeParameter[] TypeParameters => LazyInitializer.EnsureInitialized(ref myTypeParameters, () =>
      Definition.GetGenericParameters().Select(h => myAssembly.Reader.GetGenericParameter(h))
        .Select(p => (IMetadataTypeParameter) new MetadataTypeParameter(myAssembly.Reader.GetString(p.Name), p.Index, this)).ToArray());

    private MethodSignature<IMetadataType> Signature =>
      mySignature ??= Definition.DecodeSignature(myAssembly.TypeProvider, TypeDecodeContext.CreateContextFromMethod(this));

    public IMetadataType ReturnType => Signature.ReturnType;

    public IMetadataParameter[] Parameters => myParameters ??= BuildParameters();

    private IMetadataParameter[] BuildParameters()
    {
      var types = Signature.ParameterTypes;
      var names = new string[types.Length];
      if (IsDefinition)
        foreach (var h in Definition.GetParameters())
        {
          var p = myAssembly.Reader.GetParameter(h);
          if (p.SequenceNumber > 0 && p.SequenceNumber <= names.Length) names[p.SequenceNumber - 1] = myAssembly.Reader.GetString(p.Name);
        }
      return types.Select((t, i) => (IMetadataParameter) new MetadataParameter(names[i] ?? "arg" + i, i, t)).ToArray();
    }

    public IList<MethodSpecification> ImplementedMethods => myImplemented ??= !IsDefinition ? [] : myAssembly.Reader
      .GetTypeDefinition(Definition.GetDeclaringType()).GetMethodImplementations()
      .Select(h => myAssembly.Reader.GetMethodImplementation(h))
      .Where(impl => impl.MethodBody == (EntityHandle) myHandle)
      .Select(impl => myAssembly.GetMethodFromToken(MetadataToken.Of(impl.MethodDeclaration), TypeDecodeContext.CreateContextFromMethod(this)))
      .Where(s => s != null).ToList();

    public IMethodBody GetMethodBody()
    {
      if (myBody != null || !IsDefinition) return myBody;
      var rva = Definition.RelativeVirtualAddress;
      return rva == 0 ? null : myBody = new MetadataMethodBody(myAssembly, myAssembly.PEReader.GetMethodBody(rva), this);
    }

    public IMetadataCustomAttribute[] CustomAttributes => myAttributes ??= !IsDefinition ? [] : myAssembly.GetAttributes(Definition.GetCustomAttributes());
    public bool HasCustomAttribute(string attributeTypeName) => CustomAttributes.Any(a => a.AttributeTypeName == attributeTypeName);
    public override string ToString() => $"{DeclaringType?.FullyQualifiedName}.{Name}";
  }

  public sealed record MetadataParameter(string Name, int Index, IMetadataType Type) : IMetadataParameter;

  public sealed class MetadataTypeParameter : IMetadataTypeParameter
  {
    public MetadataTypeParameter(string name, int index, IMetadataMethod methodOwner)
    {
      Name = name;
      Index = index;
      MethodOwner = methodOwner;
    }

    public string Name { get; }
    public int Index { get; }
    public IMetadataMethod MethodOwner { get; }
    public override string ToString() => Name;
  }

  public sealed class MetadataField : IMetadataField
  {
    private readonly MetadataAssembly myAssembly;
    private readonly FieldDefinitionHandle myHandle;
    private IMetadataType myType;
    private IMetadataCustomAttribute[] myAttributes;

    internal MetadataField(MetadataAssembly assembly, FieldDefinitionHandle handle)
    {
      myAssembly = assembly;
      myHandle = handle;
      Name = assembly.Reader.GetString(Definition.Name);
      DeclaringType = assembly.GetTypeInfo(Definition.GetDeclaringType());
      Attributes = Definition.Attributes;
    }

    private FieldDefinition Definition => myAssembly.Reader.GetFieldDefinition(myHandle);
    public IMetadataAssembly Assembly => myAssembly;
    public string Name { get; }
    public MetadataToken Token => MetadataToken.Of(myHandle);
    public IMetadataTypeInfo DeclaringType { get; }
    public FieldAttributes Attributes { get; }
    public IMetadataType Type => myType ??= Definition.DecodeSignature(myAssembly.TypeProvider, TypeDecodeContext.CreateContextFromType(DeclaringType));
    public bool IsStatic => (Attributes & FieldAttributes.Static) != 0;

    public IMetadataCustomAttribute[] CustomAttributes => myAttributes ??= myAssembly.GetAttributes(Definition.GetCustomAttributes());
    public bool HasCustomAttribute(string attributeTypeName) => CustomAttributes.Any(a => a.AttributeTypeName == attributeTypeName);
    public override string ToString() => $"{DeclaringType?.FullyQualifiedName}.{Name}";
  }

  public sealed class MetadataCustomAttribute : IMetadataCustomAttribute
  {
    private readonly MetadataAssembly myAssembly;
    private readonly CustomAttribute myAttribute;
    private CustomAttributeValue<IMetadataType>? myValue;

    internal MetadataCustomAttribute(MetadataAssembly assembly, CustomAttribute attribute)
    {
      myAssembly = assembly;
      myAttribute = attribute;
      var reader = assembly.Reader;
      var ctor = attribute.Constructor;
      var parent = ctor.Kind == HandleKind.MethodDefinition
        ? (EntityHandle) reader.GetMethodDefinition((MethodDefinitionHandle) ctor).GetDeclaringType()
        : reader.GetMemberReference((MemberReferenceHandle) ctor).Parent;
      AttributeTypeName = parent.Kind switch
      {
        HandleKind.TypeDefinition => assembly.GetTypeInfo((TypeDefinitionHandle) parent).FullyQualifiedName,
        HandleKind.TypeReference => TypeRefName(reader, (TypeReferenceHandle) parent),
        _ => (assembly.DecodeType(parent, null) as IMetadataClassType)?.Type.FullyQualifiedName
      };
    }

    private static string TypeRefName(MetadataReader reader, TypeReferenceHandle handle)
    {
      var reference = reader.GetTypeReference(handle);
      var name = reader.GetString(reference.Name);
      var ns = reader.GetString(reference.Namespace);
      return reference.ResolutionScope.Kind == HandleKind.TypeReference
        ? TypeRefName(reader, (TypeReferenceHandle) reference.ResolutionScope) + "+" + name
        : ns.Length > 0 ? ns + "." + name : name;
    }

    public string AttributeTypeName { get; }
    public IMetadataMethod UsedConstructor => myAssembly.GetMethodFromToken(MetadataToken.Of(myAttribute.Constructor))?.Method;
    private CustomAttributeValue<IMetadataType> Value => myValue ??= myAttribute.DecodeValue(myAssembly.TypeProvider);

    public MetadataAttributeValue[] ConstructorArguments =>
      Value.FixedArguments.Select(a => new MetadataAttributeValue(a.Type, a.Value)).ToArray();

    public override string ToString() => AttributeTypeName;
  }

  public sealed class MetadataMethodBody : IMethodBody
  {
    private readonly MetadataAssembly myAssembly;
    private readonly MethodBodyBlock myBlock;
    private readonly TypeDecodeContext myContext;
    private IMethodBodyExceptionHandler[] myHandlers;
    private IMethodBodyLocalVariable[] myLocals;

    internal MetadataMethodBody(MetadataAssembly assembly, MethodBodyBlock block, IMetadataMethod method)
    {
      myAssembly = assembly;
      myBlock = block;
      myContext = TypeDecodeContext.CreateContextFromMethod(method);
      ILBytes = block.GetILBytes();
    }

    public byte[] ILBytes { get; }

    public IMethodBodyExceptionHandler[] ExceptionHandlers => myHandlers ??= myBlock.ExceptionRegions
      .Select(r => (IMethodBodyExceptionHandler) new ExceptionHandler(r.Kind, r.TryOffset, r.TryLength, r.HandlerOffset, r.HandlerLength,
        r.FilterOffset, r.CatchType.IsNil ? null : myAssembly.DecodeType(r.CatchType, myContext))).ToArray();

    public IMethodBodyLocalVariable[] LocalVariables => myLocals ??= myBlock.LocalSignature.IsNil ? [] : myAssembly.Reader
      .GetStandaloneSignature(myBlock.LocalSignature).DecodeLocalSignature(myAssembly.TypeProvider, myContext)
      .Select((t, i) => (IMethodBodyLocalVariable) new LocalVariable(i, t is PinnedType p ? p.Type : t, t is PinnedType)).ToArray();

    private sealed record ExceptionHandler(ExceptionRegionKind Kind, int TryOffset, int TryLength, int HandlerOffset, int HandlerLength,
      int FilterOffset, IMetadataType CatchType) : IMethodBodyExceptionHandler;

    private sealed record LocalVariable(int Index, IMetadataType Type, bool IsPinned) : IMethodBodyLocalVariable;
  }

  public sealed class MetadataClassType : IMetadataClassType
  {
    public MetadataClassType(IMetadataTypeInfo type, IMetadataType[] arguments)
    {
      Type = type;
      Arguments = arguments ?? [];
    }

    public IMetadataTypeInfo Type { get; }
    public IMetadataType[] Arguments { get; }

    public string FullName => Type.FullyQualifiedName +
                              (Arguments.Length > 0 ? "[" + string.Join(",", Arguments.Select(a => a.FullName)) + "]" : "");

    public override bool Equals(object obj) => obj is IMetadataClassType c && Equals(c.Type, Type) && c.Arguments.SequenceEqual(Arguments);
    public override int GetHashCode() => Type.GetHashCode();
    public override string ToString() => FullName;
  }

  public sealed record MetadataArrayType(IMetadataType ElementType, int Rank, bool IsVector) : IMetadataArrayType
  {
    public string FullName => ElementType.FullName + (IsVector ? "[]" : Rank == 1 ? "[*]" : "[" + new string(',', Rank - 1) + "]");
    public override string ToString() => FullName;
  }

  public sealed record MetadataPointerType(IMetadataType Type) : IMetadataPointerType
  {
    public string FullName => Type.FullName + "*";
    public override string ToString() => FullName;
  }

  public sealed record MetadataReferenceType(IMetadataType Type) : IMetadataReferenceType
  {
    public string FullName => Type.FullName + "&";
    public override string ToString() => FullName;
  }

  public sealed record MetadataTypeParameterReferenceType(IMetadataTypeParameter TypeParameter) : IMetadataTypeParameterReferenceType
  {
    public string FullName => TypeParameter.Name;
    public override string ToString() => FullName;
  }
}
