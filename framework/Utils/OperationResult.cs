/*
 * Pairs a value with a flag that tells whether the value stands for an exception rather than a
 * normal result.
 */
namespace Mono.Debugging.Utils
{
  public readonly struct OperationResult<TValue>(TValue result, bool resultIsException)
  {
    public TValue Result { get; } = result;
    public bool ResultIsException { get; } = resultIsException;
  }
}
