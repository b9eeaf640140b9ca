using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Client.Values.Render;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.HeapView
{
  // An object on the managed heap, found by its exact address.
  public class CorHeapValueReference : IValueReference<ICorValue>
  {
    private readonly IValueRoleFactory<ICorValue> myRoleFactory;

    public CorHeapValueReference(ICorDebugProcess process, ulong exactValueAddress, IValueRoleFactory<ICorValue> roleFactory = null)
    {
      Process = process;
      ExactValueAddress = exactValueAddress;
      myRoleFactory = roleFactory;
    }

    public ICorDebugProcess Process { get; }
    public ulong ExactValueAddress { get; }
    public string DefaultName => $"0x{ExactValueAddress:X}";
    public IMetadataTypeLite DeclaredType => null;
    public ValueOriginKind OriginKind => ValueOriginKind.Normal;
    public ValueFlags DefaultFlags => ValueFlags.None;
    public IStackFrame OriginatingFrame => null;
    public bool IsWriteable => false;
    public IDebuggerHierarchyObject Parent => null;

    public virtual ICorValue GetValue(IValueFetchOptions options) => SimpleCorValue.Create(Process.GetObject(ExactValueAddress));

    public void SetValue(ICorValue value, IValueFetchOptions options) => throw new NotSupportedException("Heap objects are read-only here");

    public IValueRole GetPrimaryRole(IValueFetchOptions options) => myRoleFactory?.GetPrimaryRole(this, options);
  }

  public class CorHeapFieldReference : CorHeapValueReference
  {
    public CorHeapFieldReference(ICorDebugProcess process, ulong exactValueAddress, IValueRoleFactory<ICorValue> roleFactory = null)
      : base(process, exactValueAddress, roleFactory) { }
  }

  public class CorObjectHeapRole
  {
    public CorObjectHeapRole(CorHeapValueReference heapReference) => HeapReference = heapReference;

    public CorHeapValueReference HeapReference { get; }
  }
}

namespace Mono.Debugging.Win32.HeapView.Delegates
{
  public class CorDelegateObjectHeapValueRole : CorObjectHeapRole
  {
    public CorDelegateObjectHeapValueRole(CorHeapValueReference heapReference) : base(heapReference) { }
  }
}

namespace Mono.Debugging.Win32.HeapView
{
  // The managed heap of the debuggee, read through ClrMD while the process is stopped.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorHeapView : Mono.Debugging.Client.HeapView.IHeapView
  {
    private readonly CorDebuggerSession mySession;

    public CorHeapView(CorDebuggerSession session) => mySession = session;

    public bool IsSupported => mySession.SosHost?.GetRuntime() != null;

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServices { get; protected internal set; }

    public IEnumerable<IValueReference> GetReferencesForInstancesAndDescendantsOf(string typeName, IValueFetchOptions options, CancellationToken token)
    {
      var runtime = mySession.SosHost?.GetRuntime();
      if (runtime == null)
        yield break;
      runtime.FlushCachedData();
      foreach (var obj in runtime.Heap.EnumerateObjects())
      {
        token.ThrowIfCancellationRequested();
        if (obj.Type != null && IsInstanceOf(obj.Type, typeName))
          yield return new CorHeapValueReference(mySession.CorProcess, obj.Address, ValueServices?.RoleFactory);
      }
    }

    private static bool IsInstanceOf(ClrType type, string typeName)
    {
      for (var t = type; t != null; t = t.BaseType)
        if (t.Name == typeName || t.EnumerateInterfaces().Any(i => i.Name == typeName))
          return true;
      return false;
    }
  }
}

namespace Mono.Debugging.Win32
{
  public static class CorHeapViewEx
  {
    public static IEnumerable<IValueReference<ICorValue>> ToCorRefs(this IEnumerable<IValueReference> references) =>
      references.OfType<IValueReference<ICorValue>>();
  }
}
