// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): interface queries on
// wrapper objects; with managed stand-in objects a query is a cast.
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static class ComObjectEx
  {
    public static T QI<T>(this IUnknown obj) where T : class => obj as T;
    public static T QIStrong<T>(this IUnknown obj) where T : class => (T) obj;
    public static bool Is<T>(this IUnknown obj) where T : class => obj is T;
  }
}
