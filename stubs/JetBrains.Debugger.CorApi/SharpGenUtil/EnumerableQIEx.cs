// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.SharpGenUtil): interface queries over
// sequences of wrapper objects.
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.SharpGenUtil
{
  public static class EnumerableQIEx
  {
    public static IEnumerable<T> OfTypeQI<T>(this IEnumerable<IUnknown> items) where T : class =>
      items.Select(i => i.QI<T>()).Where(i => i != null);
  }
}
