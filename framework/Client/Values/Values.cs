
/*
 * Value interfaces and the options that control how values are fetched, with helpers that copy or
 * check those options.
 */
namespace Mono.Debugging.Client.Values
{
  public interface IValue
  {
  }

  // Where in the source a value came from (e.g. the call that returned it).
  public interface IValueLocations
  {
  }
}

namespace Mono.Debugging.Client.Values.Render
{
  public interface IValueFetchOptions
  {
    bool AllowTargetInvoke { get; }
    bool TryInterpret { get; }
    int EvaluationTimeout { get; }
  }

  public interface IPresentationOptions : IValueFetchOptions
  {
  }

  public static class ValueFetchOptionsEx
  {
    private sealed record FetchOptions(bool AllowTargetInvoke, bool TryInterpret, int EvaluationTimeout) : IPresentationOptions;

    /// <summary>
    /// Returns a new record with only AllowTargetInvoke replaced; the other two options are copied
    /// from the given ones.
    /// </summary>
    public static IValueFetchOptions AllowFullInvokes(this IValueFetchOptions options, bool allow) =>
      new FetchOptions(allow, options.TryInterpret, options.EvaluationTimeout);

    /// <summary>
    /// Throws InvalidOperationException when invokes are off.
    /// </summary>
    public static void AssertTargetInvokeAllowed(this IValueFetchOptions options)
    {
      if (!options.AllowTargetInvoke)
        throw new System.InvalidOperationException("Target invokes are not allowed");
    }
  }
}
