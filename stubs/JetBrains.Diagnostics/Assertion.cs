// Stand-in for the maker's platform library (JetBrains.Diagnostics): assertions that throw on failure.
using System;

namespace JetBrains.Diagnostics
{
  public class AssertionException : Exception
  {
    public AssertionException(string message) : base(message) { }
  }

  public static class Assertion
  {
    public static T NotNull<T>(T value, string message) where T : class => value ?? throw new AssertionException(message ?? "Value is null");
  }

  public static class AssertionEx
  {
    public static T NotNull<T>(this T value, string message = null) where T : class => Assertion.NotNull(value, message ?? $"{typeof(T).Name} is null");
    public static T AssertNotNull<T>(this T value, string message = null) where T : class => Assertion.NotNull(value, message);
  }
}
