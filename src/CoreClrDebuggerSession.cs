/*
 * Starts or attaches a CoreCLR debugging session through the dbgshim library, or opens a memory
 * dump as a virtual process. Launching creates the process, registers for runtime startup, resumes
 * the process, waits up to the startup timeout for the callback, unregisters, checks the
 * callback's HRESULT, and only then installs ICorDebug and attaches by pid. Attaching to a running
 * process creates the debugging interface for its pid directly. Check turns every failed dbgshim
 * HRESULT into a DebuggerStartupException, marked as a user error only where the caller says so.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Debugger.Common;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.Pinvoke;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.ClrDebugging;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.RazorPathResolution;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(GenericCoreClrDebuggerType))]
  public class CoreClrDebuggerSession : CorDebuggerSession
  {
    /// <summary>
    /// Upper bound on the wait for the runtime-startup callback after the process is resumed.
    /// </summary>
    private static readonly TimeSpan RuntimeStartupTimeout = TimeSpan.FromSeconds(60);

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

    // Starts the program suspended, resumes it once the runtime-startup callback is registered and
    // attaches to the runtime that the callback hands out. A dump opens as an inspect-only process with the runtime's
    // debugging binaries from the folder the dumped runtime was loaded from.
    protected override void OnRun(DebuggerStartInfo startInfo)
    {
      if (IsDumpDebug)
      {
        Options.DebugKind = DebuggerOptions.DebugKind.VMLessSymbols;
        // When no data target is available, startup fails with an exception marked as a user
        // error.
        var dump = SosHost.GetDataTarget() ?? throw new DebuggerStartupException(new FileNotFoundException($"Could not open the dump {DumpLocation}"), true);
        // Only the first runtime listed in the dump is used.
        var clr = dump.ClrVersions[0];
        SetICorDebugProcess(new ClrDebugging.ClrDebugging().OpenVirtualProcess(dump.DataReader, clr,
          new DumpBinaryLocator(Path.GetDirectoryName(clr.ModuleInfo.FileName)), Lifetime));
        return;
      }
      // The child inherits the debugger's environment; start-info variables override entries with
      // the same name.
      var environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToDictionary(e => (string) e.Key, e => (string) e.Value);
      foreach (var (name, value) in GetEnvVariables(startInfo))
        environment[name] = value;
      var redirect = OnRun_SelectOutputRedirection(startInfo);
      // Uses the start info's CoreCLR debug files when present, otherwise the local installation.
      var dbgShim = ((startInfo as CoreClrDebuggerStartInfo)?.CoreClrDebugFiles ?? CoreClrDebugFiles.FromLocalInstallation()).DbgShimLibrary;
      // Quoting keeps a command path with spaces as one argument; the arguments are appended
      // unchanged.
      var commandLine = $"\"{startInfo.Command}\" {startInfo.Arguments}";
      // RunContinuationsAsynchronously keeps any continuation off the thread that delivers the
      // dbgshim callback.
      var started = new TaskCompletionSource<(ICorDebug corDebug, int hresult)>(TaskCreationOptions.RunContinuationsAsynchronously);

      // The output callback is passed only when a redirection exists. A failure here is reported
      // as a user error.
      Check(DbgShim.CreateProcessForLaunch(dbgShim, commandLine, true, environment, startInfo.WorkingDirectory,
        redirect == null ? null : (chunk, isStdErr) => redirect(chunk, isStdErr, Logger), out var pid, out var resumeHandle), $"Could not start {commandLine}", true);
      IntPtr token;
      try
      {
        // Registration happens before the resume so runtime startup cannot be missed. TrySetResult
        // ignores any callback after the first.
        Check(DbgShim.RegisterForRuntimeStartup(dbgShim, pid, (corDebug, hr) => started.TrySetResult((corDebug, hr)), out token), "Could not wait for the runtime start");
        Check(DbgShim.ResumeProcess(resumeHandle), "Could not resume the process");
      }
      finally
      {
        // The resume handle is closed even when registration or resume fails.
        DbgShim.CloseResumeHandle(resumeHandle);
      }
      // Wait returns false on timeout; the registration is removed in both cases.
      var inTime = started.Task.Wait(RuntimeStartupTimeout);
      DbgShim.UnregisterForRuntimeStartup(token);
      if (!inTime)
        throw new DebuggerStartupException(new TimeoutException($"The runtime of process {pid} has not started in {RuntimeStartupTimeout}"), false);
      // The callback's own HRESULT is checked before its ICorDebug is used.
      Check(started.Task.Result.hresult, "The runtime failed to start");
      SetICorDebug(started.Task.Result.corDebug);
      CorDebugAttachPid((uint) pid);
    }

    protected override void OnAttachToProcess(long processId)
    {
      // GetDbgShimPath is virtual, so a subclass can pick the dbgshim library per process.
      Check(DbgShim.CreateDebuggingInterfaceForProcess(GetDbgShimPath((int) processId), (int) processId, out var corDebug),
        $"Could not attach to the process {processId}.");
      SetICorDebug(corDebug);
      CorDebugAttachPid((uint) processId);
    }

    private static void Check(int hresult, string message, bool isUserError = false)
    {
      // Only failing HRESULTs throw; success codes, including nonzero ones, pass.
      if (hresult.FAILED())
        throw new DebuggerStartupException(hresult.GetExceptionIfFailed(message), isUserError);
    }

    protected virtual FileSystemPath GetDbgShimPath(int procId) =>
      CoreClrDebugFiles.FromLocalInstallation().DbgShimLibrary;
  }
}
