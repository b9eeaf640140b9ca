// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): the modelled memory and heap of a process —
// values with addresses (primitives, structs, references, objects with fields, strings, arrays, boxes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  // Memory as blocks at rising addresses with gaps between; what lies outside every block can't be read or written.
  public sealed class StandInMemory
  {
    private const int ERROR_PARTIAL_COPY = unchecked((int) 0x8007012B);
    private readonly List<ulong> myStarts = new();
    private readonly List<byte[]> myBlocks = new();
    private ulong myNext = 0x7f00_0001_0000;

    public ulong Alloc(int size)
    {
      lock (myBlocks)
      {
        myStarts.Add(myNext);
        myBlocks.Add(new byte[Math.Max(size, 1)]);
        myNext += (ulong) (Math.Max(size, 1) + 15) & ~7UL;
        return myStarts[^1];
      }
    }

    public int Read(ulong address, uint size, byte[] buffer, out uint read) => Copy(address, size, buffer, false, out read);
    public int Write(ulong address, uint size, byte[] buffer, out uint written) => Copy(address, size, buffer, true, out written);

    public byte[] Read(ulong address, int size)
    {
      var buffer = new byte[size];
      Marshal.ThrowExceptionForHR(Read(address, (uint) size, buffer, out _));
      return buffer;
    }

    public void Write(ulong address, byte[] bytes) => Marshal.ThrowExceptionForHR(Write(address, (uint) bytes.Length, bytes, out _));

    private int Copy(ulong address, uint size, byte[] buffer, bool write, out uint done)
    {
      done = 0;
      lock (myBlocks)
        while (done < size)
        {
          var at = address + done;
          var i = myStarts.BinarySearch(at);
          if (i < 0) i = ~i - 1;
          if (i < 0 || at - myStarts[i] >= (ulong) myBlocks[i].Length) break;
          var offset = (long) (at - myStarts[i]);
          var count = (uint) Math.Min(myBlocks[i].Length - offset, size - done);
          if (write) Array.Copy(buffer, done, myBlocks[i], offset, count);
          else Array.Copy(myBlocks[i], offset, buffer, done, count);
          done += count;
        }
      return done == size ? 0 : ERROR_PARTIAL_COPY;
    }
  }

  public sealed partial class StandInHeap
  {
    public const int HeaderSize = 8;
    private readonly Dictionary<ulong, StandInValue> myObjects = new();

    public StandInMemory Memory { get; } = new();

    public StandInValue ObjectAt(ulong address)
    {
      lock (myObjects) return myObjects.TryGetValue(address, out var value) ? value : null;
    }

    // The object's header tells its type: the class token, or the element type for strings and arrays.
    private T Register<T>(T value) where T : StandInValue
    {
      lock (myObjects) myObjects[value.Address] = value;
      Memory.Write(value.Address, BitConverter.GetBytes((ulong) (value.Type.Class?.Token ?? (int) value.Type.ElementType)));
      return value;
    }

    // A value of a primitive or a string (a reference to a new string object).
    public StandInValue Value(object value)
    {
      if (value is string s) return Reference(NewString(s));
      var type = new StandInType(value switch
      {
        bool => CorElementType.ELEMENT_TYPE_BOOLEAN, char => CorElementType.ELEMENT_TYPE_CHAR,
        sbyte => CorElementType.ELEMENT_TYPE_I1, byte => CorElementType.ELEMENT_TYPE_U1,
        short => CorElementType.ELEMENT_TYPE_I2, ushort => CorElementType.ELEMENT_TYPE_U2,
        int => CorElementType.ELEMENT_TYPE_I4, uint => CorElementType.ELEMENT_TYPE_U4,
        long => CorElementType.ELEMENT_TYPE_I8, ulong => CorElementType.ELEMENT_TYPE_U8,
        float => CorElementType.ELEMENT_TYPE_R4, double => CorElementType.ELEMENT_TYPE_R8,
        IntPtr => CorElementType.ELEMENT_TYPE_I, UIntPtr => CorElementType.ELEMENT_TYPE_U,
        _ => throw new ArgumentException("Not a primitive: " + value),
      });
      var generic = new StandInGenericValue(this, Memory.Alloc(type.Size), type);
      generic.SetValue(StandInGenericValue.Bytes(value));
      return generic;
    }

    // The default value of a type in a fresh home: zero for value types, null for references.
    public StandInValue Default(StandInType type) => type.IsValueType
      ? Generic(Memory.Alloc(type.Size), type)
      : new StandInReferenceValue(this, Memory.Alloc(8), type);

    // A value held in a fresh home of the declared type (a local, an argument, an element): references copy the
    // reference, value types their bytes, and a value type in a reference-typed home is boxed.
    public StandInValue Holder(ICorDebugValue value, StandInType declared)
    {
      var target = Target(value);
      if (target != null) return Reference(target, declared);
      var generic = (StandInGenericValue) value;
      if (!declared.IsValueType) return Reference(Box(generic), declared);
      var copy = Generic(Memory.Alloc(generic.Type.Size), generic.Type);
      copy.SetValue(generic.GetValue());
      return copy;
    }

    private StandInValue Target(ICorDebugValue value) => value switch
    {
      StandInReferenceValue reference => reference.IsNull ? null : reference.Dereference() as StandInValue,
      StandInGenericValue => null,
      _ => (StandInValue) value,
    };

    public StandInReferenceValue Reference(StandInValue target, StandInType declared = null)
    {
      var reference = new StandInReferenceValue(this, Memory.Alloc(8), target?.Type ?? declared);
      reference.SetValue(target?.Address ?? 0);
      return reference;
    }

    public StandInStringValue NewString(string value)
    {
      var address = Memory.Alloc(HeaderSize + 4 + 2 * value.Length);
      Memory.Write(address + HeaderSize, BitConverter.GetBytes(value.Length).Concat(Encoding.Unicode.GetBytes(value)).ToArray());
      return Register(new StandInStringValue(this, address, (uint) (HeaderSize + 4 + 2 * value.Length)));
    }

    public StandInObjectValue NewObject(StandInClass cls, StandInType[] typeArgs)
    {
      var type = new StandInType(CorElementType.ELEMENT_TYPE_CLASS, cls, typeArgs);
      var size = HeaderSize + cls.Fields.Sum(f => FieldSize(f.Type));
      var address = Memory.Alloc(size);
      return Register(IsException(cls) ? new StandInExceptionValue(this, address, (uint) size, type) : new StandInObjectValue(this, address, (uint) size, type));
    }

    public StandInArrayValue NewArray(StandInType elementType, uint[] dims)
    {
      var count = dims.Aggregate(1L, (a, d) => a * d);
      var type = dims.Length == 1
        ? new StandInType(CorElementType.ELEMENT_TYPE_SZARRAY, null, new[] { elementType })
        : new StandInType(CorElementType.ELEMENT_TYPE_ARRAY, null, new[] { elementType });
      var size = HeaderSize + 8 + (int) count * FieldSize(elementType);
      var address = Memory.Alloc(size);
      Memory.Write(address + HeaderSize, BitConverter.GetBytes(count));
      return Register(new StandInArrayValue(this, address, (uint) size, type, dims));
    }

    public StandInBoxValue Box(StandInGenericValue value)
    {
      var address = Memory.Alloc(HeaderSize + value.Type.Size);
      var box = Register(new StandInBoxValue(this, address, (uint) (HeaderSize + value.Type.Size), value.Type));
      Memory.Write(address + HeaderSize, value.GetValue());
      return box;
    }

    internal static int FieldSize(StandInType type) => type.IsValueType ? type.Size : 8;

    private static bool IsException(StandInClass cls)
    {
      for (var c = cls; c != null; c = c.Base)
        if (c.FullName == "System.Exception" || c.IsExternal && c.FullName.EndsWith("Exception")) return true;
      return false;
    }

    // The value stored at an address with the static type given: a reference slot or a value type's bytes.
    internal StandInValue At(ulong address, StandInType type) => type.IsValueType
      ? Generic(address, type)
      : new StandInReferenceValue(this, address, type);

    internal StandInGenericValue Generic(ulong address, StandInType type) => type.ElementType == CorElementType.ELEMENT_TYPE_VALUETYPE
      ? new StandInStructValue(this, address, type)
      : new StandInGenericValue(this, address, type);
  }

  public abstract class StandInValue : ComObject, ICorDebugValue
  {
    protected StandInValue(StandInHeap heap, ulong address, uint size, StandInType type)
    {
      Heap = heap;
      Address = address;
      Size = size;
      Type = type;
    }

    public StandInHeap Heap { get; }
    public ulong Address { get; }
    public uint Size { get; }
    public StandInType Type { get; }

    public int GetAddress(out ulong address) { address = Address; return 0; }

    public ulong GetAddress() => Address;

    public uint GetSize() => Size;
    public virtual ICorDebugType GetExactType() => Type;
    public override string ToString() => $"{Type} at 0x{Address:x}";
  }

  // An object on the heap: its address is that of its header, and handles to it are references.
  public abstract partial class StandInHeapValue : StandInValue, ICorDebugHeapValue2
  {
    protected StandInHeapValue(StandInHeap heap, ulong address, uint size, StandInType type) : base(heap, address, size, type) { }

    public int CreateHandle(CorDebugHandleType type, out ICorDebugHandleValue handle)
    {
      handle = Heap.Reference(this);
      return 0;
    }
  }

  public class StandInGenericValue : StandInValue, ICorDebugGenericValue
  {
    internal StandInGenericValue(StandInHeap heap, ulong address, StandInType type) : base(heap, address, (uint) type.Size, type) { }

    public byte[] GetValue() => Heap.Memory.Read(Address, (int) Size);

    public int SetValue(byte[] value) => Heap.Memory.Write(Address, Size, value, out _);

    // The primitive it holds (null for a struct).
    public object Primitive
    {
      get
      {
        var b = GetValue();
        return Type.ElementType switch
        {
          CorElementType.ELEMENT_TYPE_BOOLEAN => b[0] != 0, CorElementType.ELEMENT_TYPE_CHAR => BitConverter.ToChar(b),
          CorElementType.ELEMENT_TYPE_I1 => (sbyte) b[0], CorElementType.ELEMENT_TYPE_U1 => b[0],
          CorElementType.ELEMENT_TYPE_I2 => BitConverter.ToInt16(b), CorElementType.ELEMENT_TYPE_U2 => BitConverter.ToUInt16(b),
          CorElementType.ELEMENT_TYPE_I4 => BitConverter.ToInt32(b), CorElementType.ELEMENT_TYPE_U4 => BitConverter.ToUInt32(b),
          CorElementType.ELEMENT_TYPE_I8 => BitConverter.ToInt64(b), CorElementType.ELEMENT_TYPE_U8 => BitConverter.ToUInt64(b),
          CorElementType.ELEMENT_TYPE_R4 => BitConverter.ToSingle(b), CorElementType.ELEMENT_TYPE_R8 => BitConverter.ToDouble(b),
          CorElementType.ELEMENT_TYPE_I => (IntPtr) BitConverter.ToInt64(b), CorElementType.ELEMENT_TYPE_U => (UIntPtr) BitConverter.ToUInt64(b),
          _ => null,
        };
      }
    }

    public StandInValue Field(string name) => FieldAt(Heap, Address, Type.Class, name);

    internal static StandInValue FieldAt(StandInHeap heap, ulong start, StandInClass cls, string name)
    {
      var offset = 0;
      foreach (var field in cls.Fields)
      {
        if (field.Name == name) return heap.At(start + (ulong) offset, field.Type);
        offset += StandInHeap.FieldSize(field.Type);
      }
      throw new ArgumentException($"No field {name} in {cls.FullName}");
    }

    // A field by its token in the class that declares it (the object's class or one of its bases).
    internal static int FieldAt(StandInHeap heap, ulong start, StandInClass objectClass, ICorDebugClass cls, uint token, out ICorDebugValue value)
    {
      value = null;
      var declaring = (StandInClass) cls;
      var c = objectClass;
      while (c != null && c.FullName != declaring.FullName) c = c.Base;
      var fields = c?.Fields ?? Array.Empty<StandInField>();
      for (var i = c?.Base?.Fields.Count ?? 0; i < fields.Count; i++)
        if (fields[i].Token == token)
        {
          value = heap.At(start + (ulong) fields.Take(i).Sum(f => StandInHeap.FieldSize(f.Type)), fields[i].Type);
          return 0;
        }
      return StandInRuntime.E_INVALIDARG;
    }

    internal static byte[] Bytes(object value) => value switch
    {
      bool v => new[] { (byte) (v ? 1 : 0) }, char v => BitConverter.GetBytes(v), sbyte v => new[] { (byte) v }, byte v => new[] { v },
      short v => BitConverter.GetBytes(v), ushort v => BitConverter.GetBytes(v), int v => BitConverter.GetBytes(v),
      uint v => BitConverter.GetBytes(v), long v => BitConverter.GetBytes(v), ulong v => BitConverter.GetBytes(v),
      float v => BitConverter.GetBytes(v), double v => BitConverter.GetBytes(v), IntPtr v => BitConverter.GetBytes((long) v),
      UIntPtr v => BitConverter.GetBytes((ulong) v), _ => throw new ArgumentException("Not a primitive: " + value),
    };
  }

  public sealed class StandInReferenceValue : StandInValue, ICorDebugReferenceValue, ICorDebugHandleValue
  {
    private const int CORDBG_E_BAD_REFERENCE_VALUE = unchecked((int) 0x80131305);
    internal StandInReferenceValue(StandInHeap heap, ulong address, StandInType type) : base(heap, address, 8, type) { }

    public bool IsNull => GetValue() == 0;
    public StandInValue Target => Heap.ObjectAt(GetValue());

    public ICorDebugValue Dereference() =>
      Target ?? throw new COMException("The reference is null or points to no object", CORDBG_E_BAD_REFERENCE_VALUE);

    public ulong GetValue() => BitConverter.ToUInt64(Heap.Memory.Read(Address, 8));

    public int SetValue(ulong value) => Heap.Memory.Write(Address, 8, BitConverter.GetBytes(value), out _);

    public override ICorDebugType GetExactType() => Target?.Type ?? Type;

    public void Dispose() { }
  }

  public sealed class StandInStructValue : StandInGenericValue, ICorDebugObjectValue
  {
    internal StandInStructValue(StandInHeap heap, ulong address, StandInType type) : base(heap, address, type) { }

    public int GetClass(out ICorDebugClass cls) { cls = Type.Class; return 0; }

    public int GetFieldValue(ICorDebugClass cls, uint fieldDef, out ICorDebugValue value) => FieldAt(Heap, Address, Type.Class, cls, fieldDef, out value);

    public int IsValueClass(out int isValueClass) { isValueClass = 1; return 0; }
  }

  public class StandInObjectValue : StandInHeapValue, ICorDebugObjectValue
  {
    internal StandInObjectValue(StandInHeap heap, ulong address, uint size, StandInType type) : base(heap, address, size, type) { }

    public int GetClass(out ICorDebugClass cls) { cls = Type.Class; return 0; }

    public int GetFieldValue(ICorDebugClass cls, uint fieldDef, out ICorDebugValue value) =>
      StandInGenericValue.FieldAt(Heap, Address + StandInHeap.HeaderSize, Type.Class, cls, fieldDef, out value);

    public int IsValueClass(out int isValueClass) { isValueClass = 0; return 0; }

    public StandInValue Field(string name) => StandInGenericValue.FieldAt(Heap, Address + StandInHeap.HeaderSize, Type.Class, name);

    // Driver: the field now holds the value (a value type in a reference-typed field is boxed).
    public void SetField(string name, ICorDebugValue value)
    {
      var field = Field(name);
      var held = Heap.Holder(value, field.Type);
      if (field is StandInReferenceValue slot) slot.SetValue(((StandInReferenceValue) held).GetValue());
      else ((StandInGenericValue) field).SetValue(((StandInGenericValue) held).GetValue());
    }
  }

  public sealed class StandInExceptionValue : StandInObjectValue, ICorDebugExceptionObjectValue
  {
    internal StandInExceptionValue(StandInHeap heap, ulong address, uint size, StandInType type) : base(heap, address, size, type) { }

    // The frames it passed since its throw, innermost first (after the kept trace of an earlier throw, if rethrown so).
    public IReadOnlyList<CorDebugExceptionObjectStackFrame> CallStack { get; set; } = Array.Empty<CorDebugExceptionObjectStackFrame>();

    public int EnumerateExceptionCallStack(out ICorDebugExceptionObjectCallStackEnum callStack)
    {
      callStack = new StandInCallStackEnum(CallStack);
      return 0;
    }
  }

  public sealed class StandInStringValue : StandInHeapValue, ICorDebugStringValue
  {
    internal StandInStringValue(StandInHeap heap, ulong address, uint size)
      : base(heap, address, size, new StandInType(CorElementType.ELEMENT_TYPE_STRING)) { }

    public int Length => BitConverter.ToInt32(Heap.Memory.Read(Address + StandInHeap.HeaderSize, 4));
    public string String => Encoding.Unicode.GetString(Heap.Memory.Read(Address + StandInHeap.HeaderSize + 4, 2 * Length));

    public int GetLength(out uint length) { length = (uint) Length; return 0; }

    public int GetString(uint size, out uint length, char[] chars)
    {
      var s = String;
      length = (uint) Math.Min(size, s.Length);
      s.CopyTo(0, chars, 0, (int) length);
      return 0;
    }
  }

  public sealed class StandInArrayValue : StandInHeapValue, ICorDebugArrayValue
  {
    internal StandInArrayValue(StandInHeap heap, ulong address, uint size, StandInType type, uint[] dims) : base(heap, address, size, type)
    {
      Dimensions = dims;
    }

    public uint[] Dimensions { get; }
    public StandInType ElementType => Type.Args[0];
    public int Length => (int) BitConverter.ToInt64(Heap.Memory.Read(Address + StandInHeap.HeaderSize, 8));

    public StandInValue Element(int index) =>
      Heap.At(Address + StandInHeap.HeaderSize + 8 + (ulong) (index * StandInHeap.FieldSize(ElementType)), ElementType);

    public int GetRank(out uint rank) { rank = (uint) Dimensions.Length; return 0; }

    public int GetDimensions(uint rank, uint[] dims) { Array.Copy(Dimensions, dims, Math.Min(rank, Dimensions.Length)); return 0; }

    // Row-major, as the runtime lays out multi-dimensional arrays.
    public int GetElement(uint rank, uint[] indices, out ICorDebugValue value)
    {
      var position = 0u;
      for (var i = 0; i < Dimensions.Length; i++)
      {
        if (rank != Dimensions.Length || indices[i] >= Dimensions[i]) { value = null; return StandInRuntime.E_INVALIDARG; }
        position = position * Dimensions[i] + indices[i];
      }
      value = Element((int) position);
      return 0;
    }
  }

  public sealed class StandInBoxValue : StandInHeapValue, ICorDebugBoxValue
  {
    internal StandInBoxValue(StandInHeap heap, ulong address, uint size, StandInType type) : base(heap, address, size, type) { }

    public ICorDebugValue GetObject() => Heap.Generic(Address + StandInHeap.HeaderSize, Type);
  }
}
