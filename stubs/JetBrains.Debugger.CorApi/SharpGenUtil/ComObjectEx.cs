// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.SharpGenUtil): interface queries over
// sequences of wrapper objects; with managed stand-in objects a query is a type test.
using System.Collections.Generic;
using System.Linq;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.SharpGenUtil
{
  public static class EnumerableQIEx
  {
    public static IEnumerable<T> OfTypeQI<T>(this IEnumerable<IUnknown> items) where T : class => items.OfType<T>();
  }
}
