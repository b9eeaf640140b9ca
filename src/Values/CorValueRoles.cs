/*
 * Turns debuggee values into roles the evaluator can render, and provides the references that lead
 * to them. CorValueRoleFactory follows references and opens boxes to choose a role. Object and
 * array roles then hand out field, property and element references whose GetValue reads the live
 * value again. Those references ask the same factory for their own roles, so browsing walks role,
 * reference, role. CorValueFactory creates primitives and strings inside the debuggee, and
 * CorPrimitives converts between CLR primitives, element types and bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Values;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.TypeSystem;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorValueFactory : IValueFactory<ICorValue>
  {
    // A string is made in the debuggee as the session's NewString makes it.
    public ICorValue CreatePrimitive(IStackFrame frame, object primitive) => SimpleCorValue.Create(primitive is string text
      ? ((CorDebuggerSession) frame.DebuggerSession).NewString(frame, frame.DebuggerSession.EvaluationOptions, frame.CreateEval(), text)
      : CreateValue(frame, CorPrimitives.ElementType(primitive.GetType()), CorPrimitives.Bytes(primitive)));

    // A primitive value made in the debuggee (through an eval of the frame's thread) holding the bytes.
    public ICorDebugValue CreateValue(IStackFrame frame, CorElementType type, byte[] bytes)
    {
      // Creates an uninitialized value of the element type through an eval, then writes the bytes
      // into it, and each HRESULT is checked by AssertSucceeded. On a little-endian machine, the
      // int 5 arrives as ELEMENT_TYPE_I4 with the bytes 05 00 00 00.
      HResultsEx.AssertSucceeded(frame.CreateEval().CreateValue(type, null, out var value), "eval.CreateValue");
      HResultsEx.AssertSucceeded(value.QIStrong<ICorDebugGenericValue>().SetValue(bytes), "value.SetValue");
      return value;
    }
  }
}

namespace Mono.Debugging.Win32.Values
{
  /// <summary>
  /// Exposes the role factory, value factory and type universe of one session through their
  /// interfaces, so a component can be given all three together.
  /// </summary>
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorValueServicesFacade(CorValueRoleFactory roleFactory, CorValueFactory valueFactory, CorTypeUniverse typeUniverse)
    : IValueServicesFacade<ICorValue>
  {
    public IValueRoleFactory<ICorValue> RoleFactory => roleFactory;
    public IValueFactory<ICorValue> ValueFactory => valueFactory;
    public ITypeUniverse TypeUniverse => typeUniverse;
  }

  // The role of a value by what it is once references are followed and boxes opened: null, string, array, object
  // (class or struct) or primitive.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorValueRoleFactory(CorDebuggerSession session, CorValueFactory valueFactory) : IValueRoleFactory<ICorValue>
  {
    /// <summary>
    /// Exposed to the roles and references below, which need the session for metadata lookups,
    /// memory reads and getter calls.
    /// </summary>
    internal CorDebuggerSession Session => session;
    internal CorValueFactory ValueFactory => valueFactory;

    /// <summary>
    /// Follows reference values until it reaches a non-reference, so a reference to a reference is
    /// followed twice, and a reference that holds address 0 at any depth gives the null role. Boxes
    /// are then opened and the checks run in order. String is checked before array and object
    /// because a string value also answers to ICorDebugObjectValue (see AsObject). A value that
    /// matches none of the checks throws NotSupportedException.
    /// </summary>
    public IValueRole GetPrimaryRole(IValueReference<ICorValue> reference, IValueFetchOptions options)
    {
      var value = reference.GetValue(options)?.Value;
      while (value.QI<ICorDebugReferenceValue>() is { } pointer)
      {
        if (pointer.GetValue() == 0) return CorNullValueRole.Instance;
        value = pointer.Dereference();
      }
      value = value?.Unwrap();
      if (value is null or ICorDebugVoidValue) return CorNullValueRole.Instance;
      // The object role is built only when AsObject is called, from the same string value seen as
      // an object.
      if (value.QI<ICorDebugStringValue>() is { } s) return new CorStringValueRole(s, () => new CorObjectValueRole(this, reference, s.QIStrong<ICorDebugObjectValue>()));
      if (value.QI<ICorDebugArrayValue>() is { } a) return new CorArrayValueRole(this, reference, a);
      if (value.QI<ICorDebugObjectValue>() is { } o) return new CorObjectValueRole(this, reference, o);
      if (value.QI<ICorDebugGenericValue>() is { } g) return new CorPrimitiveValueRole(g);
      throw new NotSupportedException($"No role for the value {value}");
    }

    /// <summary>
    /// Valid means that both the wrapper and the value it holds are non-null.
    /// </summary>
    public bool IsValid(ICorValue value) => value?.Value != null;
  }

  /// <summary>
  /// Holds no state, so one shared instance serves for every null.
  /// </summary>
  public sealed class CorNullValueRole : INullValueRole
  {
    public static readonly CorNullValueRole Instance = new();
  }

  public sealed class CorPrimitiveValueRole(ICorDebugGenericValue value) : IPrimitiveValueRole
  {
    /// <summary>
    /// The element type of the value's exact type chooses how CorPrimitives.Read decodes the raw
    /// bytes.
    /// </summary>
    public object GetPrimitive() => CorPrimitives.Read(value.GetExactType().Type(), value.GetValue());
  }

  public sealed class CorStringValueRole(ICorDebugStringValue value, Func<IValueRole> objectRole) : IStringValueRole
  {
    public IValueRole AsObject() => objectRole();

    /// <summary>
    /// Asks for the length first, allocates that many chars and reads them. The string uses the
    /// count actually read, so a shorter read gives a shorter string. An empty string returns
    /// before GetString is called.
    /// </summary>
    public string GetString()
    {
      HResultsEx.AssertSucceeded(value.GetLength(out var length), "string.GetLength");
      if (length == 0)
        return "";
      var chars = new char[length];
      HResultsEx.AssertSucceeded(value.GetString(length, out var read, chars), "string.GetString");
      return new string(chars, 0, (int) read);
    }
  }

  /// <summary>
  /// Keeps the reference the object or struct came from, so that field and property references can
  /// read relative to it and report it as their parent.
  /// </summary>
  public sealed class CorObjectValueRole(CorValueRoleFactory factory, IValueReference<ICorValue> reference, ICorDebugObjectValue value)
    : IObjectValueRole<ICorValue>
  {
    public IValueReference<ICorValue> ValueReference => reference;
    public ICorDebugObjectValue Value => value;
    /// <summary>
    /// A new CorReifiedType is made on each read, and Type goes through it, so the metadata type is
    /// looked up again on every read of Type.
    /// </summary>
    public IReifiedType ReifiedType => new CorReifiedType(value.GetExactType(), factory.Session);
    public IMetadataTypeLite Type => ReifiedType.MetadataType;
    /// <summary>
    /// Only reference-type objects get an id, which is their address at the time of the read;
    /// structs, or a failing IsValueClass call, give null.
    /// </summary>
    public long? UniqueId => value.IsValueClass(out var isStruct) >= 0 && isStruct == 0 ? (long) value.GetAddress() : null;

    // The fields declared by the value's type, then (with includeBase) by its base types.
    public IEnumerable<IFieldValueReference<ICorValue>> GetInstanceFieldReferences(bool includeBase = false)
    {
      // Moves to the base type only when includeBase is set, and a failing GetBase ends the walk
      // as if there were no base. A level whose metadata is not a class type yields no fields, but
      // the walk still goes on to its base.
      for (var type = value.GetExactType(); type != null; type = includeBase && type.GetBase(out var b) >= 0 ? b : null)
      {
        if (type.GetMetadataType(factory.Session) is not IMetadataClassType classType) continue;
        // Maps each type parameter to its argument at this level. For a List<string> instance, a
        // field declared as T gets the declared type string. The map is built per level because
        // each base type has its own parameters.
        var substitution = classType.Type.TypeParameters.Zip(classType.Arguments).ToDictionary(p => p.First, p => p.Second);
        // Static fields are left out. Each field is read through the class of the level that
        // declares it, with the same owner value for all levels.
        foreach (var field in classType.Type.GetFields().Where(f => !f.IsStatic))
          yield return new CorFieldReference(factory, reference, value, type.GetClass(), field,
            field.Type.SubstituteGenericArguments(substitution).ToLite());
      }
    }

    // The property's getter called on the value.
    public IValueReference<ICorValue> GetInstancePropertyReference(string name, bool includeBase)
    {
      // Returns the first parameterless instance method named get_ followed by the name, searching
      // the exact type and, with includeBase, its bases. The declared type is the getter's return
      // type with that level's type arguments substituted. Returns null when nothing matches.
      for (var type = value.GetExactType(); type != null; type = includeBase && type.GetBase(out var b) >= 0 ? b : null)
        if (type.GetMetadataType(factory.Session) is IMetadataClassType classType &&
            classType.Type.GetMethods().FirstOrDefault(m => m.Name == "get_" + name && !m.IsStatic && m.Parameters.Length == 0) is { } getter)
          return new CorPropertyReference(factory, reference, type, getter, getter.ReturnType.SubstituteGenericArguments(classType.Type.TypeParameters.Zip(classType.Arguments).ToDictionary(p => p.First, p => p.Second)).ToLite());
      return null;
    }

    // The value's bytes read at once as consecutive primitives of the element type.
    public IEnumerable<IValueReference<ICorValue>> ReadValueAsArrayBlob(Type elementType, int length, IValueFetchOptions options)
    {
      // Bool is sized as one byte and char as two, because Marshal.SizeOf reports their marshaled
      // sizes (4 and 1) instead of their sizes in managed memory.
      var size = System.Runtime.InteropServices.Marshal.SizeOf(elementType == typeof(bool) ? typeof(byte) : elementType == typeof(char) ? typeof(short) : elementType);
      // One memory read covers all elements from the value's address, so int with length 3 reads
      // 12 bytes and element i comes from bytes 4i to 4i + 4. The Select is lazy, so a new
      // debuggee primitive is created for each element every time the result is enumerated.
      var bytes = ICorDebugProcessEx.ReadMemory(factory.Session.CorProcess, value.GetAddress(), (uint) (size * length));
      var code = CorPrimitives.ElementType(elementType);
      return Enumerable.Range(0, length).Select(i => (IValueReference<ICorValue>) new CorConstantValueReference(factory, reference, $"[{i}]",
        SimpleCorValue.Create(factory.ValueFactory.CreateValue(reference.OriginatingFrame, code, bytes.AsSpan(i * size, size).ToArray()))));
    }
  }

  public sealed class CorArrayValueRole(CorValueRoleFactory factory, IValueReference<ICorValue> reference, ICorDebugArrayValue value)
    : IArrayValueRole<ICorValue>
  {
    public IValueReference<ICorValue> ValueReference => reference;

    /// <summary>
    /// Reads the rank and then that many lengths, asking the debuggee again on each read.
    /// </summary>
    public int[] Dimensions
    {
      get
      {
        HResultsEx.AssertSucceeded(value.GetRank(out var rank), "array.GetRank");
        var dims = new uint[rank];
        HResultsEx.AssertSucceeded(value.GetDimensions(rank, dims), "array.GetDimensions");
        return dims.Select(d => (int) d).ToArray();
      }
    }

    /// <summary>
    /// The element type is the first type parameter of the array's exact type, recomputed on each
    /// read.
    /// </summary>
    public IMetadataTypeLite ElementType => value.GetExactType().TypeParameters(false).FirstOrDefault().GetMetadataType(factory.Session).ToLite();

    public IValueReference<ICorValue> GetElementReference(params int[] indices) =>
      new CorArrayElementReference(factory, reference, value, indices, ElementType);

    // Row-major: the last index runs fastest.
    public IEnumerable<IValueReference<ICorValue>> GetElementReferences()
    {
      var dims = Dimensions;
      var elementType = ElementType;
      // The count is the product of all lengths, so any zero length yields no elements.
      var count = dims.Aggregate(1, (a, d) => a * d);
      for (var position = 0; position < count; position++)
      {
        var indices = new int[dims.Length];
        // Splits the position into indices from the last dimension back. For dimensions [2, 3] and
        // position 4, the last index is 4 % 3 = 1, rest becomes 4 / 3 = 1, and the first index is
        // 1 % 2 = 1, giving [1, 1].
        for (int i = dims.Length - 1, rest = position; i >= 0; rest /= dims[i], i--)
          indices[i] = rest % dims[i];
        yield return new CorArrayElementReference(factory, reference, value, indices, elementType);
      }
    }
  }

  /// <summary>
  /// Gives the child references a shared shape. The name, declared type and origin are fixed at
  /// construction, while the frame and the hierarchy parent come from the parent reference. Roles
  /// are asked of the factory with this reference, so subclasses supply GetValue and override
  /// writability where needed.
  /// </summary>
  public abstract class CorValueReferenceBase(CorValueRoleFactory factory, IValueReference<ICorValue> parent, string name,
    IMetadataTypeLite declaredType, ValueOriginKind originKind) : IValueReference<ICorValue>, IDebuggerHierarchyObject
  {
    protected readonly CorValueRoleFactory Factory = factory;
    public string DefaultName => name;
    public IMetadataTypeLite DeclaredType => declaredType;
    public ValueOriginKind OriginKind => originKind;
    public virtual ValueFlags DefaultFlags => ValueFlags.CanSetValue;
    /// <summary>
    /// With no parent there is no originating frame, and a property getter cannot run without one.
    /// </summary>
    public IStackFrame OriginatingFrame => parent?.OriginatingFrame;
    public virtual bool IsWriteable => true;
    public IDebuggerHierarchyObject Parent => parent as IDebuggerHierarchyObject;
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => Factory.GetPrimaryRole(this, options);
    public abstract ICorValue GetValue(IValueFetchOptions options);
    /// <summary>
    /// The default write reads the current value and copies the new value into it.
    /// </summary>
    public virtual void SetValue(ICorValue value, IValueFetchOptions options) => value.Value.CopyTo(GetValue(options).Value);
    public override string ToString() => name;
  }

  public sealed class CorFieldReference(CorValueRoleFactory factory, IValueReference<ICorValue> parent, ICorDebugObjectValue owner,
    ICorDebugClass cls, IMetadataField field, IMetadataTypeLite declaredType)
    : CorValueReferenceBase(factory, parent, field.Name, declaredType, ValueOriginKind.Field), IFieldValueReference<ICorValue>
  {
    /// <summary>
    /// Reads the field afresh on each call, by token, from the owner value through the class of the
    /// level that declared it, so a base-class field is read through its base class.
    /// </summary>
    public override ICorValue GetValue(IValueFetchOptions options)
    {
      HResultsEx.AssertSucceeded(owner.GetFieldValue(cls, field.Token.Value, out var value), $"GetFieldValue({field.Name})");
      return SimpleCorValue.Create(value);
    }
  }

  /// <summary>
  /// Named after its indices, for example [1, 2]. Each GetValue reads the element again, passing
  /// one unsigned index per dimension in the given order.
  /// </summary>
  public sealed class CorArrayElementReference(CorValueRoleFactory factory, IValueReference<ICorValue> parent, ICorDebugArrayValue array,
    int[] indices, IMetadataTypeLite elementType)
    : CorValueReferenceBase(factory, parent, $"[{string.Join(", ", indices)}]", elementType, ValueOriginKind.Normal)
  {
    public override ICorValue GetValue(IValueFetchOptions options)
    {
      HResultsEx.AssertSucceeded(array.GetElement((uint) indices.Length, indices.Select(i => (uint) i).ToArray(), out var value), "array.GetElement");
      return SimpleCorValue.Create(value);
    }
  }

  // A value already read (a blob element, an evaluation result): it is read-only.
  public sealed class CorConstantValueReference(CorValueRoleFactory factory, IValueReference<ICorValue> parent, string name, ICorValue value,
    IMetadataTypeLite declaredType = null, ValueOriginKind originKind = ValueOriginKind.Normal)
    : CorValueReferenceBase(factory, parent, name, declaredType, originKind)
  {
    public override ValueFlags DefaultFlags => ValueFlags.IsReadOnly;
    public override bool IsWriteable => false;
    /// <summary>
    /// Returns the stored value every time without asking the debuggee again.
    /// </summary>
    public override ICorValue GetValue(IValueFetchOptions options) => value;
    public override void SetValue(ICorValue newValue, IValueFetchOptions options) => throw new NotSupportedException($"{DefaultName} is read-only");
  }

  /// <summary>
  /// The name drops the four-character get_ prefix of the getter, so get_Count shows as Count.
  /// </summary>
  public sealed class CorPropertyReference(CorValueRoleFactory factory, IValueReference<ICorValue> parent, ICorDebugType type,
    IMetadataMethod getter, IMetadataTypeLite declaredType)
    : CorValueReferenceBase(factory, parent, getter.Name.Substring(4), declaredType, ValueOriginKind.Property)
  {
    public override bool IsWriteable => false;

    public override ICorValue GetValue(IValueFetchOptions options)
    {
      // A getter call needs a frame to run in, so a reference without one throws before anything
      // is called.
      var frame = OriginatingFrame ?? throw new InvalidOperationException("No frame to call the getter of " + DefaultName);
      var function = type.GetClass().GetModule().GetFunctionFromToken(getter.Token.Value);
      // The getter is found by token in the module of the class that declares it. It is called
      // with that type's type arguments and a single argument: the parent's current value as this,
      // or null when the parent is not a value reference.
      var call = new CorFunctionCall(Factory.Session, function, type.TypeParameters(false), new[] { Parent is IValueReference<ICorValue> p ? p.GetValue(options).Value : null },
        frame.CallStack.Thread, options, frame.CreateEval());
      // The call goes through the session's RuntimeInvoke with the given options, so each read of
      // this reference runs code in the debuggee.
      return SimpleCorValue.Create(Factory.Session.RuntimeInvoke(frame, call, options));
    }

    public override void SetValue(ICorValue value, IValueFetchOptions options) => throw new NotSupportedException($"{DefaultName} is read-only");
  }

  /// <summary>
  /// Holds three matching tables for the CLR primitive types: Read decodes debuggee bytes by
  /// element type, Bytes encodes a boxed primitive, and ElementType maps a Type to its element
  /// type. Any other type throws.
  /// </summary>
  public static class CorPrimitives
  {
    /// <summary>
    /// Native-sized integers are decoded by the buffer length, 8 bytes as 64-bit and anything else
    /// as 32-bit; BitConverter reads in the machine's byte order.
    /// </summary>
    public static object Read(CorElementType type, byte[] b) => type switch
    {
      CorElementType.ELEMENT_TYPE_BOOLEAN => b[0] != 0, CorElementType.ELEMENT_TYPE_CHAR => BitConverter.ToChar(b),
      CorElementType.ELEMENT_TYPE_I1 => (sbyte) b[0], CorElementType.ELEMENT_TYPE_U1 => b[0],
      CorElementType.ELEMENT_TYPE_I2 => BitConverter.ToInt16(b), CorElementType.ELEMENT_TYPE_U2 => BitConverter.ToUInt16(b),
      CorElementType.ELEMENT_TYPE_I4 => BitConverter.ToInt32(b), CorElementType.ELEMENT_TYPE_U4 => BitConverter.ToUInt32(b),
      CorElementType.ELEMENT_TYPE_I8 => BitConverter.ToInt64(b), CorElementType.ELEMENT_TYPE_U8 => BitConverter.ToUInt64(b),
      CorElementType.ELEMENT_TYPE_R4 => BitConverter.ToSingle(b), CorElementType.ELEMENT_TYPE_R8 => BitConverter.ToDouble(b),
      CorElementType.ELEMENT_TYPE_I => b.Length == 8 ? (IntPtr) BitConverter.ToInt64(b) : (IntPtr) BitConverter.ToInt32(b),
      CorElementType.ELEMENT_TYPE_U => b.Length == 8 ? (UIntPtr) BitConverter.ToUInt64(b) : (UIntPtr) BitConverter.ToUInt32(b),
      _ => throw new NotSupportedException($"Not a primitive element type: {type}"),
    };

    /// <summary>
    /// IntPtr and UIntPtr are written as 8 bytes whatever the pointer size.
    /// </summary>
    public static byte[] Bytes(object value) => value switch
    {
      bool v => new[] { (byte) (v ? 1 : 0) }, char v => BitConverter.GetBytes(v), sbyte v => new[] { (byte) v }, byte v => new[] { v },
      short v => BitConverter.GetBytes(v), ushort v => BitConverter.GetBytes(v), int v => BitConverter.GetBytes(v),
      uint v => BitConverter.GetBytes(v), long v => BitConverter.GetBytes(v), ulong v => BitConverter.GetBytes(v),
      float v => BitConverter.GetBytes(v), double v => BitConverter.GetBytes(v), IntPtr v => BitConverter.GetBytes((long) v),
      UIntPtr v => BitConverter.GetBytes((ulong) v), _ => throw new ArgumentException($"Not a primitive: {value}"),
    };

    /// <summary>
    /// IntPtr and UIntPtr have TypeCode.Object, so they are matched by type after the TypeCode
    /// cases. An enum type reports the TypeCode of its underlying type and maps to that element
    /// type.
    /// </summary>
    public static CorElementType ElementType(Type type) => Type.GetTypeCode(type) switch
    {
      TypeCode.Boolean => CorElementType.ELEMENT_TYPE_BOOLEAN, TypeCode.Char => CorElementType.ELEMENT_TYPE_CHAR,
      TypeCode.SByte => CorElementType.ELEMENT_TYPE_I1, TypeCode.Byte => CorElementType.ELEMENT_TYPE_U1,
      TypeCode.Int16 => CorElementType.ELEMENT_TYPE_I2, TypeCode.UInt16 => CorElementType.ELEMENT_TYPE_U2,
      TypeCode.Int32 => CorElementType.ELEMENT_TYPE_I4, TypeCode.UInt32 => CorElementType.ELEMENT_TYPE_U4,
      TypeCode.Int64 => CorElementType.ELEMENT_TYPE_I8, TypeCode.UInt64 => CorElementType.ELEMENT_TYPE_U8,
      TypeCode.Single => CorElementType.ELEMENT_TYPE_R4, TypeCode.Double => CorElementType.ELEMENT_TYPE_R8,
      _ when type == typeof(IntPtr) => CorElementType.ELEMENT_TYPE_I, _ when type == typeof(UIntPtr) => CorElementType.ELEMENT_TYPE_U,
      _ => throw new ArgumentException($"Not a primitive type: {type}"),
    };
  }
}
