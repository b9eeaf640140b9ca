/*
 * Names this and unnamed locals, for example index 2 as V_2.
 */
namespace Mono.Debugging.Backend.Values.ChildPresenters
{
  public static class ValueReferenceNamingUtil
  {
    public static string GetThisName() => "this";
    public static string GetNameForIndexedLocal(int index) => $"V_{index}";
  }
}
