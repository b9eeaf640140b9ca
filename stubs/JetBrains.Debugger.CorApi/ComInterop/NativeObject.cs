// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): the base of the wrappers
// over the native ICorDebug objects of the installed runtime (libmscordbi). Each wrapper holds one native interface
// pointer (SharpGen.Runtime's ComObject releases it) and each member is one call through that interface's vtable slot.
// Arguments are integers or pointers, so they are passed in pointer-sized slots, as the 64-bit C calling conventions do.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public abstract unsafe class CorNativeObject : ComObject
  {
    private static readonly Dictionary<Type, Func<IntPtr, CorNativeObject>> ourFactories = new();
    private static readonly Dictionary<(IntPtr, Type), WeakReference<CorNativeObject>> ourWrappers = new();

    protected CorNativeObject(IntPtr pointer) : base(pointer) { }

    internal static void Register<T>(Func<IntPtr, CorNativeObject> factory) => ourFactories[typeof(T)] = factory;

    static CorNativeObject() => RuntimeHelpers.RunClassConstructor(typeof(CorWrappers).TypeHandle);

    // The wrapper of an owned reference (an out parameter): one wrapper per interface pointer, so that the same native
    // object compares equal; an extra reference is released.
    public static T Wrap<T>(IntPtr pointer) where T : class
    {
      if (pointer == IntPtr.Zero) return null;
      lock (ourWrappers)
      {
        if (ourWrappers.TryGetValue((pointer, typeof(T)), out var weak) && weak.TryGetTarget(out var existing))
        {
          Marshal.Release(pointer);
          return (T) (object) existing;
        }
        var wrapper = ourFactories[typeof(T)](pointer);
        ourWrappers[(pointer, typeof(T))] = new WeakReference<CorNativeObject>(wrapper);
        if (ourWrappers.Count % 4096 == 0)
          foreach (var key in new List<(IntPtr, Type)>(ourWrappers.Keys))
            if (!ourWrappers[key].TryGetTarget(out _)) ourWrappers.Remove(key);
        return (T) (object) wrapper;
      }
    }

    // The wrapper of a borrowed reference (a callback's argument).
    public static T Borrow<T>(IntPtr pointer) where T : class
    {
      if (pointer != IntPtr.Zero) Marshal.AddRef(pointer);
      return Wrap<T>(pointer);
    }

    public static IntPtr PointerOf(object value) => value is ComObject com ? com.NativePointer : IntPtr.Zero;

    public T QueryNative<T>() where T : class
    {
      if (this is T self) return self;
      return Wrap<T>(QueryInterfaceOrNull(typeof(T).GUID));
    }

    private static IntPtr Slot(IntPtr self, int slot) => (*(IntPtr**) self)[slot];

    public static int Invoke(IntPtr self, int slot, nint a = 0, nint b = 0, nint c = 0, nint d = 0, nint e = 0, nint f = 0) =>
      ((delegate* unmanaged<IntPtr, nint, nint, nint, nint, nint, nint, int>) Slot(self, slot))(self, a, b, c, d, e, f);

    protected int Call(int slot, nint a = 0, nint b = 0, nint c = 0, nint d = 0, nint e = 0, nint f = 0) =>
      Invoke(NativePointer, slot, a, b, c, d, e, f);

    // A member that the wrapper's shape puts on this interface but the runtime has on another one of the same object.
    protected int CallOn(Guid iid, int slot, nint a = 0, nint b = 0, nint c = 0, nint d = 0, nint e = 0)
    {
      var other = QueryInterfaceOrNull(iid);
      if (other == IntPtr.Zero) return NativeCallable.E_NOINTERFACE;
      try { return Invoke(other, slot, a, b, c, d, e); }
      finally { Marshal.Release(other); }
    }

    protected int Get<T>(int slot, out T value) where T : unmanaged
    {
      T result = default;
      var hr = Call(slot, (nint) (&result));
      value = result;
      return hr;
    }

    // A member whose last parameter is an interface pointer out parameter.
    protected int GetObject<T>(int slot, out T value) where T : class
    {
      IntPtr result = IntPtr.Zero;
      var hr = Call(slot, (nint) (&result));
      value = hr < 0 ? null : Wrap<T>(result);
      return hr;
    }

    protected int GetObject<T>(int slot, nint a, out T value) where T : class
    {
      IntPtr result = IntPtr.Zero;
      var hr = Call(slot, a, (nint) (&result));
      value = hr < 0 ? null : Wrap<T>(result);
      return hr;
    }

    protected int GetObject<T>(int slot, nint a, nint b, out T value) where T : class
    {
      IntPtr result = IntPtr.Zero;
      var hr = Call(slot, a, b, (nint) (&result));
      value = hr < 0 ? null : Wrap<T>(result);
      return hr;
    }

    protected T GetObject<T>(int slot) where T : class
    {
      Check(GetObject(slot, out T value));
      return value;
    }

    protected T Get<T>(int slot) where T : unmanaged
    {
      Check(Get(slot, out T value));
      return value;
    }

    protected static int Check(int hr)
    {
      if (hr < 0) Marshal.ThrowExceptionForHR(hr);
      return hr;
    }

    // The (ULONG32 cchName, ULONG32 *pcchName, WCHAR szName[]) pattern.
    protected string GetString(int slot)
    {
      uint length;
      Check(Call(slot, 0, (nint) (&length), 0));
      var buffer = new char[length];
      fixed (char* chars = buffer) Check(Call(slot, (nint) length, (nint) (&length), (nint) chars));
      return new string(buffer, 0, (int) Math.Max(0, length - 1));
    }

    // The items of an ICorDebug*Enum of interface pointers (Next is slot 7); the enumerator is released.
    protected static T[] ReadEnum<T>(IntPtr enumerator) where T : class
    {
      var result = new List<T>();
      try
      {
        IntPtr item;
        uint fetched;
        while (Invoke(enumerator, 7, 1, (nint) (&item), (nint) (&fetched)) >= 0 && fetched == 1)
          result.Add(Wrap<T>(item));
      }
      finally { Marshal.Release(enumerator); }
      return result.ToArray();
    }

    protected int Enumerate<T>(int slot, out T[] items) where T : class
    {
      IntPtr enumerator;
      var hr = Call(slot, (nint) (&enumerator));
      items = hr < 0 ? null : ReadEnum<T>(enumerator);
      return hr;
    }

    // ICorDebug*Enum::Next (slot 7) over items of a native layout, each converted to the wrapper's shape.
    protected int Next<TNative, T>(uint celt, T[] values, out uint fetched, Func<TNative, T> convert) where TNative : unmanaged
    {
      var items = new TNative[celt];
      uint count = 0;
      int hr;
      fixed (TNative* buffer = items) hr = Call(7, (nint) celt, (nint) buffer, (nint) (&count));
      for (var i = 0; i < count; i++) values[i] = convert(items[i]);
      fetched = count;
      return hr;
    }

    protected static IntPtr[] Pointers<T>(T[] values) => values == null ? Array.Empty<IntPtr>() : Array.ConvertAll(values, v => PointerOf(v));
  }
}
