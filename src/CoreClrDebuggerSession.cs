using System;
using Debugger.Common;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(GenericCoreClrDebuggerType))]
  public class CoreClrDebuggerSession : CorDebuggerSession
  {
    public CoreClrDebuggerSession(
      Lifetime lifetime,
      [NotNull] ILogger logger,
      [NotNull] IExpressionRangeProvider expressionRangeProvider,
      ISourceHashCheckerProvider hashCheckerProvider,
      IRazorFilePathResolverManager razorPathResolverManager,
      IStackWalkerFactory stackWalkerFactory)
      : base(lifetime, logger, expressionRangeProvider, hashCheckerProvider, razorPathResolverManager, stackWalkerFactory)
    {
    }

    public override bool IsNetCore => true;

    protected override void OnRun(DebuggerStartInfo startInfo) => throw new NotImplementedException();

    protected virtual FileSystemPath GetDbgShimPath(int procId) =>
      CoreClrDebugFiles.FromLocalInstallation().DbgShimLibrary;
  }
}
