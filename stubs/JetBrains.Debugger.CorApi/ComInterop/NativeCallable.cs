// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): managed objects that the
// runtime calls as native COM objects. Each interface is a block {vtable, handle of the managed object}; QueryInterface
// hands out the block of the asked IID. They live as long as the process (the runtime keeps them until it is done).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static unsafe class NativeCallable
  {
    internal const int E_NOINTERFACE = unchecked((int) 0x80004002);
    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-C000-000000000046");

    private sealed class Holder
    {
      public object Target;
      public readonly List<(Guid Iid, IntPtr Block)> Blocks = new();
    }

    // methods: the interface's own slots, from slot 3 on.
    public static IntPtr Create(object target, params (Guid Iid, IntPtr[] Methods)[] interfaces)
    {
      var holder = new Holder { Target = target };
      var handle = GCHandle.ToIntPtr(GCHandle.Alloc(holder));
      foreach (var (iid, methods) in interfaces)
      {
        var vtable = (IntPtr*) NativeMemory.Alloc((nuint) (sizeof(IntPtr) * (3 + methods.Length)));
        vtable[0] = (IntPtr) (delegate* unmanaged<IntPtr, Guid*, IntPtr*, int>) &QueryInterface;
        vtable[1] = (IntPtr) (delegate* unmanaged<IntPtr, uint>) &AddRef;
        vtable[2] = (IntPtr) (delegate* unmanaged<IntPtr, uint>) &AddRef;
        for (var i = 0; i < methods.Length; i++) vtable[3 + i] = methods[i];
        var block = (IntPtr*) NativeMemory.Alloc((nuint) (2 * sizeof(IntPtr)));
        block[0] = (IntPtr) vtable;
        block[1] = handle;
        holder.Blocks.Add((iid, (IntPtr) block));
      }
      return holder.Blocks[0].Block;
    }

    private static Holder HolderOf(IntPtr self) => (Holder) GCHandle.FromIntPtr(((IntPtr*) self)[1]).Target;

    public static T Target<T>(IntPtr self) => (T) HolderOf(self).Target;

    [UnmanagedCallersOnly]
    private static int QueryInterface(IntPtr self, Guid* iid, IntPtr* result)
    {
      var blocks = HolderOf(self).Blocks;
      foreach (var (blockIid, block) in blocks)
        if (blockIid == *iid || *iid == IID_IUnknown && block == blocks[0].Block)
        {
          *result = block;
          return 0;
        }
      *result = IntPtr.Zero;
      return E_NOINTERFACE;
    }

    [UnmanagedCallersOnly]
    private static uint AddRef(IntPtr self) => 1;
  }
}
