// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): a module modelled from an assembly's
// metadata and portable PDB (System.Reflection.Metadata), with its functions, classes, types, code and breakpoints.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public sealed partial class StandInModule : ComObject, ICorDebugModule, ICorDebugAssembly
  {
    private readonly Dictionary<int, StandInFunction> myFunctions = new();
    private readonly Dictionary<int, StandInClass> myClasses = new();
    private readonly Dictionary<string, StandInClass> myExternalClasses = new();
    private readonly MetadataReaderProvider myPdbProvider;
    private Dictionary<string, int> myClassTokens;

    internal StandInModule(StandInProcess process, string path)
    {
      Process = process;
      Path = path;
      PE = new PEReader(File.OpenRead(path));
      Metadata = PE.GetMetadataReader();
      var pdb = System.IO.Path.ChangeExtension(path, ".pdb");
      if (File.Exists(pdb)) myPdbProvider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdb));
      else if (PE.ReadDebugDirectory().FirstOrDefault(e => e.Type == DebugDirectoryEntryType.EmbeddedPortablePdb) is { DataSize: > 0 } embedded)
        myPdbProvider = PE.ReadEmbeddedPortablePdbDebugDirectoryData(embedded);
      Symbols = myPdbProvider?.GetMetadataReader();
      var entry = PE.PEHeaders.CorHeader?.EntryPointTokenOrRelativeVirtualAddress ?? 0;
      if (entry != 0) EntryPoint = Function(entry);
    }

    public StandInProcess Process { get; }
    public string Path { get; }
    public PEReader PE { get; }
    public MetadataReader Metadata { get; }
    public MetadataReader Symbols { get; }
    public StandInFunction EntryPoint { get; }

    public StandInFunction Function(int token)
    {
      lock (myFunctions)
      {
        if (!myFunctions.TryGetValue(token, out var function))
          myFunctions[token] = function = new StandInFunction(this, (MethodDefinitionHandle) MetadataTokens.EntityHandle(token));
        return function;
      }
    }

    public StandInClass Class(int token)
    {
      lock (myClasses)
      {
        if (!myClasses.TryGetValue(token, out var cls))
          myClasses[token] = cls = new StandInClass(this, (TypeDefinitionHandle) MetadataTokens.EntityHandle(token));
        return cls;
      }
    }

    // A class of another assembly, known by its name only.
    internal StandInClass ExternalClass(string fullName, bool isValueType)
    {
      lock (myExternalClasses)
      {
        if (!myExternalClasses.TryGetValue(fullName, out var cls))
          myExternalClasses[fullName] = cls = new StandInClass(this, fullName, isValueType);
        return cls;
      }
    }

    public StandInClass FindClass(string fullName) =>
      TryFindClass(fullName) ?? throw new ArgumentException($"No type {fullName} in the modelled module {Path}");

    public StandInClass TryFindClass(string fullName)
    {
      myClassTokens ??= Metadata.TypeDefinitions.GroupBy(t => TypeNames.Of(Metadata, t)).ToDictionary(g => g.Key, g => MetadataTokens.GetToken(g.First()));
      return myClassTokens.TryGetValue(fullName, out var token) ? Class(token) : null;
    }

    public StandInFunction FindFunction(string typeFullName, string methodName) =>
      FindClass(typeFullName).Methods.FirstOrDefault(f => f.Name == methodName);

    public string GetName() => Path;
    public ICorDebugAssembly GetAssembly() => this;
    public ICorDebugAppDomain GetAppDomain() => Process.AppDomain;

    public int GetFunctionFromToken(uint token, out ICorDebugFunction function)
    {
      function = IsDefined(token, TableIndex.MethodDef) ? Function((int) token) : null;
      return function == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public int GetClassFromToken(uint token, out ICorDebugClass cls)
    {
      cls = IsDefined(token, TableIndex.TypeDef) ? Class((int) token) : null;
      return cls == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public ICorDebugFunction GetFunctionFromToken(uint token) =>
      GetFunctionFromToken(token, out var function) >= 0 ? function : throw new System.Runtime.InteropServices.COMException("Bad token", StandInRuntime.E_INVALIDARG);

    private bool IsDefined(uint token, TableIndex table) =>
      token >> 24 == (uint) table && (token & 0xffffff) is var row && row >= 1 && row <= Metadata.GetTableRowCount(table);
  }

  public sealed partial class StandInClass : ComObject, ICorDebugClass
  {
    private readonly TypeDefinitionHandle myHandle;
    private List<StandInField> myFields;

    internal StandInClass(StandInModule module, TypeDefinitionHandle handle)
    {
      Module = module;
      myHandle = handle;
      var type = module.Metadata.GetTypeDefinition(handle);
      FullName = TypeNames.Of(module.Metadata, handle);
      if (!type.BaseType.IsNil) BaseName = TypeNames.Of(module.Metadata, type.BaseType);
      IsValueType = BaseName is "System.ValueType" or "System.Enum";
      Token = MetadataTokens.GetToken(handle);
    }

    internal StandInClass(StandInModule module, string fullName, bool isValueType)
    {
      Module = module;
      FullName = fullName;
      IsValueType = isValueType;
    }

    public StandInModule Module { get; }
    public string FullName { get; }
    public string BaseName { get; }
    public bool IsValueType { get; }
    public bool IsExternal => myHandle.IsNil;
    public int Token { get; }
    public StandInClass Base => BaseName != null && !IsExternal
      ? Module.Metadata.GetTypeDefinition(myHandle).BaseType is var b && b.Kind == HandleKind.TypeDefinition
        ? Module.Class(MetadataTokens.GetToken(b))
        : Module.Process.ResolveClass(BaseName)
      : null;

    public IEnumerable<StandInFunction> Methods => IsExternal
      ? Enumerable.Empty<StandInFunction>()
      : Module.Metadata.GetTypeDefinition(myHandle).GetMethods().Select(m => Module.Function(MetadataTokens.GetToken(m)));

    // Instance fields, the base class's first.
    public IReadOnlyList<StandInField> Fields
    {
      get
      {
        if (myFields != null) return myFields;
        var fields = Base?.Fields.ToList() ?? new List<StandInField>();
        if (!IsExternal)
        {
          var md = Module.Metadata;
          foreach (var handle in md.GetTypeDefinition(myHandle).GetFields())
          {
            var definition = md.GetFieldDefinition(handle);
            if ((definition.Attributes & System.Reflection.FieldAttributes.Static) != 0) continue;
            fields.Add(new StandInField(md.GetString(definition.Name), MetadataTokens.GetToken(handle),
              definition.DecodeSignature(new TypeDecoder(Module), null)));
          }
        }
        return myFields = fields;
      }
    }

    public StandInType Type => new(IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS, this);

    public int GetToken(out uint token) { token = (uint) Token; return 0; }

    ICorDebugModule ICorDebugClass.GetModule() => IsExternal ? null : Module;

    public ICorDebugType GetParameterizedType(CorElementType elementType, ICorDebugType[] typeArgs) =>
      new StandInType(elementType, this, typeArgs?.Cast<StandInType>().ToArray());

    public override string ToString() => FullName;
  }

  public sealed record StandInField(string Name, int Token, StandInType Type);

  public sealed class StandInType : ComObject, ICorDebugType
  {
    public StandInType(CorElementType elementType, StandInClass cls = null, StandInType[] args = null)
    {
      ElementType = elementType;
      Class = cls;
      Args = args ?? Array.Empty<StandInType>();
    }

    public CorElementType ElementType { get; }
    public StandInClass Class { get; }
    public StandInType[] Args { get; }
    public bool IsValueType => ElementType is not (CorElementType.ELEMENT_TYPE_CLASS or CorElementType.ELEMENT_TYPE_STRING
      or CorElementType.ELEMENT_TYPE_OBJECT or CorElementType.ELEMENT_TYPE_SZARRAY or CorElementType.ELEMENT_TYPE_ARRAY);

    public int Size => ElementType switch
    {
      CorElementType.ELEMENT_TYPE_BOOLEAN or CorElementType.ELEMENT_TYPE_I1 or CorElementType.ELEMENT_TYPE_U1 => 1,
      CorElementType.ELEMENT_TYPE_CHAR or CorElementType.ELEMENT_TYPE_I2 or CorElementType.ELEMENT_TYPE_U2 => 2,
      CorElementType.ELEMENT_TYPE_I4 or CorElementType.ELEMENT_TYPE_U4 or CorElementType.ELEMENT_TYPE_R4 => 4,
      CorElementType.ELEMENT_TYPE_VALUETYPE => Math.Max(1, Class.Fields.Sum(f => f.Type.Size)) * Class.InlineLength,
      _ => 8,
    };

    public CorElementType Type() => ElementType;
    public ICorDebugClass GetClass() => Class;

    public int GetBase(out ICorDebugType type) { type = Class?.Base?.Type; return 0; }

    public ICorDebugType[] TypeParameters(bool recursive) =>
      recursive ? Args.SelectMany(a => new[] { a }.Concat(a.TypeParameters(true).Cast<StandInType>())).ToArray<ICorDebugType>() : Args.ToArray<ICorDebugType>();

    public override string ToString() => Class?.FullName ?? ElementType.ToString();
  }

  internal static class TypeNames
  {
    public static string Of(MetadataReader md, EntityHandle handle)
    {
      switch (handle.Kind)
      {
        case HandleKind.TypeDefinition:
          var def = md.GetTypeDefinition((TypeDefinitionHandle) handle);
          return def.GetDeclaringType() is { IsNil: false } outer ? Of(md, outer) + "+" + md.GetString(def.Name)
            : def.Namespace.IsNil ? md.GetString(def.Name) : md.GetString(def.Namespace) + "." + md.GetString(def.Name);
        case HandleKind.TypeReference:
          var reference = md.GetTypeReference((TypeReferenceHandle) handle);
          return reference.ResolutionScope.Kind == HandleKind.TypeReference ? Of(md, reference.ResolutionScope) + "+" + md.GetString(reference.Name)
            : reference.Namespace.IsNil ? md.GetString(reference.Name) : md.GetString(reference.Namespace) + "." + md.GetString(reference.Name);
        default:
          return "?";
      }
    }
  }

  internal sealed class TypeDecoder : ISignatureTypeProvider<StandInType, object>
  {
    private readonly StandInModule myModule;
    public TypeDecoder(StandInModule module) { myModule = module; }

    public StandInType GetPrimitiveType(PrimitiveTypeCode typeCode) => new((CorElementType) (byte) typeCode);

    public StandInType GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) =>
      myModule.Class(MetadataTokens.GetToken(handle)).Type;

    public StandInType GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
    {
      var valueType = rawTypeKind == (byte) SignatureTypeKind.ValueType;
      return new StandInType(valueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS,
        myModule.Process.ResolveClass(TypeNames.Of(reader, handle), valueType));
    }

    public StandInType GetTypeFromSpecification(MetadataReader reader, object context, TypeSpecificationHandle handle, byte rawTypeKind) =>
      reader.GetTypeSpecification(handle).DecodeSignature(this, context);

    public StandInType GetSZArrayType(StandInType elementType) => new(CorElementType.ELEMENT_TYPE_SZARRAY, null, new[] { elementType });
    public StandInType GetArrayType(StandInType elementType, ArrayShape shape) => new(CorElementType.ELEMENT_TYPE_ARRAY, null, new[] { elementType });
    public StandInType GetByReferenceType(StandInType elementType) => new(CorElementType.ELEMENT_TYPE_BYREF, null, new[] { elementType });
    public StandInType GetPointerType(StandInType elementType) => new(CorElementType.ELEMENT_TYPE_PTR, null, new[] { elementType });
    public StandInType GetGenericInstantiation(StandInType genericType, ImmutableArray<StandInType> typeArguments) =>
      new(genericType.ElementType, genericType.Class, typeArguments.ToArray());
    public StandInType GetGenericTypeParameter(object context, int index) => new(CorElementType.ELEMENT_TYPE_VAR);
    public StandInType GetGenericMethodParameter(object context, int index) => new(CorElementType.ELEMENT_TYPE_MVAR);
    public StandInType GetFunctionPointerType(MethodSignature<StandInType> signature) => new(CorElementType.ELEMENT_TYPE_FNPTR);
    public StandInType GetModifiedType(StandInType modifier, StandInType unmodifiedType, bool isRequired) => unmodifiedType;
    public StandInType GetPinnedType(StandInType elementType) => elementType;
  }

  public sealed partial class StandInFunction : ComObject, ICorDebugFunction, ICorDebugFunction2, ICorDebugFunction5
  {
    private bool? myOptimizationsDisabled;

    internal StandInFunction(StandInModule module, MethodDefinitionHandle handle)
    {
      Module = module;
      var md = module.Metadata;
      var method = md.GetMethodDefinition(handle);
      Token = MetadataTokens.GetToken(handle);
      Name = md.GetString(method.Name);
      Class = module.Class(MetadataTokens.GetToken(method.GetDeclaringType()));
      var decoder = new TypeDecoder(module);
      var signature = method.DecodeSignature(decoder, null);
      var args = signature.ParameterTypes.ToList();
      if (signature.Header.IsInstance) args.Insert(0, Class.IsValueType ? new StandInType(CorElementType.ELEMENT_TYPE_BYREF, null, new[] { Class.Type }) : Class.Type);
      ArgumentTypes = args;
      if (method.RelativeVirtualAddress != 0)
      {
        var body = module.PE.GetMethodBody(method.RelativeVirtualAddress);
        IL = body.GetILBytes();
        LocalSignatureToken = body.LocalSignature.IsNil ? 0 : MetadataTokens.GetToken(body.LocalSignature);
        LocalTypes = body.LocalSignature.IsNil ? new List<StandInType>()
          : md.GetStandaloneSignature(body.LocalSignature).DecodeLocalSignature(decoder, null).ToList();
      }
      else
      {
        IL = Array.Empty<byte>();
        LocalTypes = new List<StandInType>();
      }
      var points = module.Symbols?.GetMethodDebugInformation(handle).GetSequencePoints().OrderBy(p => p.Offset).ToList()
        ?? new List<SequencePoint>();
      StopOffsets = points.Select(p => (uint) p.Offset).ToList();
      SequencePoints = points.Where(p => !p.IsHidden).ToList();
      Code = new StandInCode(this);
    }

    public StandInModule Module { get; }
    public StandInClass Class { get; }
    public int Token { get; }
    public string Name { get; }
    public byte[] IL { get; private set; }
    public int LocalSignatureToken { get; }
    public IReadOnlyList<StandInType> ArgumentTypes { get; }
    public IReadOnlyList<StandInType> LocalTypes { get; }
    public IReadOnlyList<SequencePoint> SequencePoints { get; }
    public StandInCode Code { get; }
    public ulong Address => 0x10000000UL + ((ulong) (Token & 0xffffff) << 12);
    internal List<StandInBreakpoint> Breakpoints { get; } = new();

    public uint OffsetOfLine(int line) =>
      SequencePoints.Where(p => p.StartLine == line).Select(p => (uint?) p.Offset).FirstOrDefault() ??
      throw new ArgumentException($"{Class.FullName}.{Name} has no sequence point on line {line}");

    // The sequence point whose range holds the offset (null before the first).
    public SequencePoint? SequencePointAt(uint offset) =>
      SequencePoints.LastOrDefault(p => p.Offset <= offset) is { Document.IsNil: false } p ? p : null;

    public int GetToken(out uint token) { token = (uint) Token; return 0; }

    public uint GetToken() => (uint) Token;
    ICorDebugModule ICorDebugFunction.GetModule() => Module;

    public int GetLocalVarSigToken(out uint token) { token = (uint) LocalSignatureToken; return 0; }

    public int GetCurrentVersionNumber(out uint version) { version = Version; return 0; }

    public int GetNativeCode(out ICorDebugCode code) { code = Code; return 0; }

    public ICorDebugCode GetILCode() => Code;

    public int GetClass(out ICorDebugClass cls) { cls = Class; return 0; }

    public int CreateBreakpoint(out ICorDebugFunctionBreakpoint breakpoint) => Code.CreateBreakpoint(0, out breakpoint);

    // User code is code with symbols.
    public int GetJMCStatus(out int isJustMyCode) { isJustMyCode = SequencePoints.Count > 0 ? 1 : 0; return 0; }

    public int AreOptimizationsDisabled(out bool disabled) { disabled = myOptimizationsDisabled ??= Module.IsDebugCompiled; return 0; }

    public int DisableOptimizations() { myOptimizationsDisabled = true; return 0; }

    public override string ToString() => Class.FullName + "." + Name;
  }

  // The IL code of a function; its "native" code is the IL itself at the function's address (offsets map one to one).
  public sealed class StandInCode : ComObject, ICorDebugCode
  {
    private readonly StandInFunction myFunction;
    internal StandInCode(StandInFunction function) { myFunction = function; }

    public int GetAddress(out ulong address) { address = myFunction.Address; return 0; }

    public int GetSize(out uint size) { size = (uint) myFunction.IL.Length; return 0; }

    public int GetCode(uint startOffset, uint endOffset, uint bufferSize, byte[] buffer, out uint read)
    {
      var end = Math.Min(Math.Min(endOffset, (uint) myFunction.IL.Length), startOffset + bufferSize);
      read = end > startOffset ? end - startOffset : 0;
      Array.Copy(myFunction.IL, startOffset, buffer, 0, read);
      return 0;
    }

    public int GetILToNativeMapping(uint cMap, out uint pcMap, COR_DEBUG_IL_TO_NATIVE_MAP[] map)
    {
      var points = myFunction.SequencePoints;
      pcMap = (uint) points.Count;
      for (var i = 0; i < Math.Min(cMap, points.Count); i++)
      {
        var end = i + 1 < points.Count ? points[i + 1].Offset : myFunction.IL.Length;
        map[i] = new COR_DEBUG_IL_TO_NATIVE_MAP { ilOffset = (uint) points[i].Offset, nativeStartOffset = (uint) points[i].Offset, nativeEndOffset = (uint) end };
      }
      return 0;
    }

    public int CreateBreakpoint(uint offset, out ICorDebugFunctionBreakpoint breakpoint)
    {
      var created = new StandInBreakpoint(myFunction, offset);
      lock (myFunction.Breakpoints) myFunction.Breakpoints.Add(created);
      breakpoint = created;
      return 0;
    }
  }

  public sealed class StandInBreakpoint : ComObject, ICorDebugFunctionBreakpoint
  {
    internal StandInBreakpoint(StandInFunction function, uint offset) { Function = function; Offset = offset; }

    public StandInFunction Function { get; }
    public uint Offset { get; }
    public bool IsActive { get; private set; } = true;

    public int Activate(bool active) { IsActive = active; return 0; }

    public ICorDebugFunction GetFunction() => Function;
  }
}
