// Stand-in for the maker's platform library (JetBrains.Debugger.Model.Solution): the cast helper this project uses.
namespace JetBrains.Debugger.Model.Solution
{
  public static class PerformerUtil
  {
    public static T As<T>(object value) where T : class => value as T;
  }
}
