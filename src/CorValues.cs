using System;
using JetBrains.Debugger.CorApi.ComInterop;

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

    public bool Equals(SimpleCorValue other) => other != null && Equals(Value, other.Value);

    public override bool Equals(object obj) => Equals(obj as SimpleCorValue);

    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
  }

  public static class CorValueUtil
  {
    public static T GetRealObject<T>(ICorDebugValue value, CorDebuggerSession session, bool unbox) where T : class
    {
      while (value?.QI<ICorDebugReferenceValue>() is { } reference)
        value = reference.Dereference();
      if (unbox && value != null && value.IsBoxed())
        value = value.Unwrap();
      return value?.QI<T>();
    }
  }
}
