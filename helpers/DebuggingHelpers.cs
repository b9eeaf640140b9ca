// The debuggee side of the debugging helper: CorDebuggingHelper loads this assembly into a debuggee that lacks it.
using System;
using System.Runtime.CompilerServices;

namespace Mono.Debugging.Win32.Helpers
{
  // What the debugger calls in the debuggee: the address is that of a pinned delegate.
  public static class DebuggingHelpers
  {
    public static string GetDelegateMethodInfo(long address)
    {
      var method = Unsafe.As<long, Delegate>(ref address).Method;
      return method.DeclaringType + "." + method.Name;
    }
  }
}
