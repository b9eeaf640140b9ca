// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): interface queries on
// wrapper objects, asking the native object for the interface's IID (a managed object is asked by a cast).
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static class ComObjectEx
  {
    public static T QI<T>(this IUnknown obj) where T : class => obj is CorNativeObject native ? native.QueryNative<T>() : obj as T;
    public static T QIStrong<T>(this IUnknown obj) where T : class => obj.QI<T>() ?? throw new System.InvalidCastException($"No {typeof(T).Name}");
    public static bool Is<T>(this IUnknown obj) where T : class => obj.QI<T>() != null;
    public static T QueryInterface<T>(this IUnknown obj) where T : class => obj.QIStrong<T>();
  }
}
