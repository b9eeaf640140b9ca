/*
 * Starts a packaged UWP app under debug and learns the process and thread ids to attach to.
 * Debugging is enabled for the package with a launcher command line, and the app is activated on a
 * separate task. The launcher's reply is then read from a named pipe whose name carries the same
 * postfix, and debugging is disabled again on every outcome. The whole exchange runs on a task
 * that the caller waits on for at most TimeOutMs.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.WindowsShell;
using JetBrains.Debugger.CorApi.Utils.PdbUtils;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Threading;
using JetBrains.UI.Interop;
using JetBrains.UI.PSI.WinApi;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Client;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32
{
  public static class UwpActivationUtils
  {
    public struct PidTid
    {
      public uint ProcessId;
      public uint ThreadId;
    }

    /// <summary>
    /// Used both as the caller's overall wait and as the pipe connect timeout.
    /// </summary>
    public const int TimeOutMs = 10_000;

    [Pure]
    public static string GetPipeName(int uwpSessionId) => $"RiderUwpLauncher {uwpSessionId}";

    [NotNull]
    public static PidTid ActivateUwpUnderDebug(
      Lifetime lf, int namedPipePostfix, [NotNull] string fullPackageName, [NotNull] string appUserModelId)
    {
      var task = Task.Run(
        () => ActivateUwpUnderDebugInternal(lf, namedPipePostfix, fullPackageName, appUserModelId), lf);
      // On timeout the inner task keeps running; otherwise GetResult rethrows its exception
      // without wrapping.
      if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeOutMs))
      {
        throw new TimeOutException($"Couldn't collect pid and tid after {TimeOutMs} ms");
      }

      return task.GetAwaiter().GetResult();
    }

    [NotNull]
    private static PidTid ActivateUwpUnderDebugInternal(
      Lifetime lf, int namedPipePostfix, [NotNull] string fullPackageName, [NotNull] string appUserModelId)
    {
      var logger = Logger.GetLogger<UWPCoreClrDebuggerSession>();
      var packageDebugSettings = WindowsShellUtils.GetPackageDebugSettings();

      // see https://docs.microsoft.com/en-us/windows/win32/api/shobjidl_core/nf-shobjidl_core-ipackagedebuggersettings-enabledebugging
      try
      {
        // The path is the launcher executable in this assembly's directory followed by the pipe
        // postfix. The whole text is given to EnableDebugging as the command line to run for the
        // package.
        var dllPath = typeof(UwpActivationUtils).Assembly.GetPath().Directory / $"JetBrains.Uwp.Launcher.exe {namedPipePostfix}";
        HResultsEx.AssertSucceeded(
          packageDebugSettings.EnableDebugging(fullPackageName, dllPath.FullPath, IntPtr.Zero),
          "Couldn't enable debugging");

        // Activation is not awaited, so the pipe read below can start while the app is still
        // launching.
        Task.Run(() => ActivateUwp(lf, appUserModelId, logger), lf).NoAwait();

        return RetrievePidTid(namedPipePostfix, logger);
      }
      finally
      {
        // Runs after success, timeout or a parse error alike.
        HResultsEx.AssertSucceeded(packageDebugSettings.DisableDebugging(fullPackageName));
      }
    }

    [NotNull]
    private static PidTid RetrievePidTid(int incrementalNamedPipeIdPostfix, [NotNull] ILogger logger)
    {
      using (var pipeStream = new NamedPipeClientStream(
        ".",
        GetPipeName(incrementalNamedPipeIdPostfix),
        PipeDirection.In))
      {
        // Connect gives up after the same limit, so a launcher that never connects frees this
        // thread and debugging is disabled again.
        pipeStream.Connect(TimeOutMs);
        LogEx.Trace(logger)?.Log("Connected successfully");

        var pidTidBytesArr = new byte[42];
        pipeStream.Read(pidTidBytesArr, 0, pidTidBytesArr.Length);

        LogEx.Trace(logger)?.Log("PidTid as raw bytes read :" + string.Join(" ", pidTidBytesArr));

        var pidTidString = Encoding.Unicode.GetString(pidTidBytesArr);
        // A reply such as "1234:5678" gives pid 1234 and tid 5678; any other number of
        // colon-separated parts, or a part that is not an unsigned integer, throws
        // ArgumentException.
        var splitted = pidTidString.Split(':');
        if (splitted == null || splitted.Length != 2
          || !uint.TryParse(splitted[0], out var pid)
          || !uint.TryParse(splitted[1], out var tid))
        {
          throw new ArgumentException("Expected string with format: {pid}:{tid}, actual string: " + pidTidString);
        }

        LogEx.Trace(logger)?.Log($"Pid {pid}, Tid {tid}");
        return new PidTid()
        {
          ProcessId = pid,
          ThreadId = tid
        };
      }
    }

    private static void ActivateUwp(Lifetime lf, [NotNull] string appUserModelId, [NotNull] ILogger logger)
    {
      logger.Info("Before UWP app activation");
      HResultsEx.AssertSucceeded(
        WindowsShellUtils.GetApplicationManager()
          .ActivateApplication(appUserModelId, null, ActivateOptions.NoErrorUi | ActivateOptions.NoSplashScreen, out _),
        "Couldn't activate application");
      logger.Info("UWP app was activated successfully");
    }
  }
}
