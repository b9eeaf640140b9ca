/*
 * Supplies the Cor debugger session with source hash checkers; each call creates a new
 * SourceHashChecker that shares the injected logger.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using JetBrains.Util;


namespace Mono.Debugging.Win32
{
    [DebuggerSessionComponent(typeof(CorDebuggerType))]
    public class CorSourceHashCheckerProvider : ISourceHashCheckerProvider
    {
        private readonly ILogger myLogger;

        public CorSourceHashCheckerProvider(ILogger logger)
        {
            myLogger = logger;
        }

        public SourceHashChecker GetSourceHashChecker()
        {
            return new SourceHashChecker(myLogger);
        }
    }
}
