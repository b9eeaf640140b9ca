/*
 * Core CLR debugger session for UWP apps that can only attach. Launching is refused because
 * Windows starts the app, and the debugging shim always comes from the local installation.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.Model.Solution;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(UWPCoreClrDebuggerType))]
  public class UWPCoreClrDebuggerSession : CoreClrDebuggerSession
  {
    public UWPCoreClrDebuggerSession(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      ITypeDebugInfoProvider typeDebugInfoProvider,
      Debugger.Common.IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider,
      IRazorFilePathResolverManager razorPathResolverManager,
      IStackWalkerFactory stackWalkerFactory)
      : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, razorPathResolverManager,
        stackWalkerFactory)
    {
    }
    

    /// <summary>
    /// Any launch request ends in NotSupportedException, so this session is usable only for an app
    /// started elsewhere.
    /// </summary>
    protected override void OnRun(DebuggerStartInfo startInfo)
    {
      throw new NotSupportedException("UWP apps are launched by Windows, debugger can't do it by itself");
    }

    /// <summary>
    /// The process id is ignored; every process gets the same shim path.
    /// </summary>
    protected override FileSystemPath GetDbgShimPath(int procId)
      => CoreClrDebugFiles.FromLocalInstallation().DbgShimLibrary;
  }
}
