/*
 * Wraps raw ICorDebug values behind ICorValue and compares them by the wrapped value. It also
 * follows reference chains and unboxes values to reach the real object. Object ids are kept as
 * strong handles, with identity taken from the object's address.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.ObjectId;

namespace Mono.Debugging.Win32
{
  public interface ICorValue
  {
    ICorDebugValue Value { get; }
  }

  public sealed class SimpleCorValue : ICorValue, IEquatable<SimpleCorValue>
  {
    private SimpleCorValue(ICorDebugValue value) => Value = value;

    public ICorDebugValue Value { get; }

    public static ICorValue Create(ICorDebugValue value) => new SimpleCorValue(value);

    /// <summary>
    /// Equal when both wrap values for which object.Equals holds; the hash follows the wrapped
    /// value's hash, or 0 for null.
    /// </summary>
    public bool Equals(SimpleCorValue other) => other != null && Equals(Value, other.Value);

    public override bool Equals(object obj) => Equals(obj as SimpleCorValue);

    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
  }

  public static class CorValueUtil
  {
    public static T GetRealObject<T>(ICorDebugValue value, CorDebuggerSession session, bool unbox) where T : class
    {
      // Follows references until a value is not a reference, optionally unboxes it, then queries
      // T. A null at any step, or a failed query, gives null.
      while (value?.QI<ICorDebugReferenceValue>() is { } reference)
        value = reference.Dereference();
      if (unbox && value != null && value.IsBoxed())
        value = value.Unwrap();
      return value?.QI<T>();
    }
  }

  // Object ids over strong handles: a handle keeps its object alive and stays valid while the process runs, when the values
  // read at a stop die; the object's address, read through the handle, identifies it.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorObjectIdManager : ObjectIdManager<ICorValue>
  {
    protected override object CreateHandle(ICorValue value)
    {
      // A strong handle on the dereferenced heap object; a failed HRESULT throws.
      Marshal.ThrowExceptionForHR(CorValueUtil.GetRealObject<ICorDebugHeapValue2>(value.Value, null, false)
        .CreateHandle(CorDebugHandleType.HANDLE_STRONG, out var handle));
      return handle;
    }

    protected override object ReadHandle(object handle) =>
      ((ICorDebugHandleValue) handle).GetAddress(out _) < 0 ? null : Address(((ICorDebugHandleValue) handle).Dereference());

    protected override object GetIdentity(ICorValue value) => Address(value.Value);

    protected override void ReleaseHandle(object handle) => ((ICorDebugHandleValue) handle).Dispose();

    /// <summary>
    /// The address of the object after references are followed; null when there is no value.
    /// </summary>
    private static object Address(ICorDebugValue value) => CorValueUtil.GetRealObject<ICorDebugValue>(value, null, false)?.GetAddress();
  }
}
