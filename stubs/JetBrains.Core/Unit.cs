// Stand-in for the maker's platform library (JetBrains.Core): the Unit value type.
namespace JetBrains.Core
{
  public readonly struct Unit
  {
    public static readonly Unit Instance = default;
    public override string ToString() => "()";
  }
}
