using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;

namespace Mono.Debugging.Win32
{
  // The session kind for the .NET Framework runtime; this back end makes only CoreCLR sessions.
  public abstract class DesktopClrDebuggerSession : CorDebuggerSession
  {
    protected DesktopClrDebuggerSession(Lifetime lifetime, ILogger logger, Debugger.Common.IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider, IRazorFilePathResolverManager razorPathResolverManager,
      IStackWalkerFactory stackWalkerFactory)
      : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, razorPathResolverManager, stackWalkerFactory)
    {
    }
  }
}
