// Stand-in for the maker's platform library (JetBrains.UI.Interop): HRESULT checks that throw COMException on failure.
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.Interop
{
  public static class HResultsEx
  {
    public static void AssertSucceeded(this int hr, string message = null)
    {
      if (hr < 0) throw new COMException(message ?? $"HRESULT 0x{hr:X8}", hr);
    }

    public static void Assert(this HResults hr, string message = null) => AssertSucceeded((int)hr, message);
    public static bool Failed(this HResults hr) => (int)hr < 0;
  }
}
