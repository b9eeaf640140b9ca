/*
 * Session component for the CLR debugger type. Whenever the base provider asks for a host, it
 * returns a new CorMixedModeHost built from the injected session and logger.
 */
using JetBrains.Debugger.Common.Util;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.MixedMode;
using Mono.Debugging.TypeSystem;

namespace Mono.Debugging.Win32.MixedMode
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorMixedModeHostProvider : MixedModeHostProvider
  {
    private CorDebuggerSession mySession;
    private ILogger myLogger;

    public CorMixedModeHostProvider(
      IMixedModeDebuggerWorkerOptions options,
      CorDebuggerSession session, ILogger logger)
      : base(options)
    {
      mySession = session;
      myLogger = logger;
    }

    protected override IMixedModeHost GetHostForDebuggeeRuntime()
    {
      return new CorMixedModeHost(mySession, myLogger);
    }
  }
}
