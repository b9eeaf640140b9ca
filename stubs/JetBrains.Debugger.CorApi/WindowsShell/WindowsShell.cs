// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop.WindowsShell): the Windows
// shell's package debug settings (IPackageDebugSettings) and application activation (IApplicationActivationManager).
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop.WindowsShell
{
  [Flags]
  public enum ActivateOptions { None = 0, DesignMode = 0x1, NoErrorUi = 0x2, NoSplashScreen = 0x4 }

  public interface IPackageDebugSettings : IUnknown
  {
    int EnableDebugging(string packageFullName, string debuggerCommandLine, IntPtr environment);
    int DisableDebugging(string packageFullName);
  }

  public interface IApplicationActivationManager : IUnknown
  {
    int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId);
  }

  public static class WindowsShellUtils
  {
    public static IPackageDebugSettings GetPackageDebugSettings() => PackageShell.Instance;
    public static IApplicationActivationManager GetApplicationManager() => PackageShell.Instance;
  }

  // The installed packages' apps and the debuggers registered for packages, as the shell keeps them.
  public class PackageShell : ComObject, IPackageDebugSettings, IApplicationActivationManager
  {
    private const int E_NOTFOUND = unchecked((int)0x80070490);
    private record App(string PackageFullName, string FileName, string[] Arguments);

    public static readonly PackageShell Instance = new();
    private readonly ConcurrentDictionary<string, App> myApps = new();
    private readonly ConcurrentDictionary<string, string> myDebuggers = new();

    // Installs an app of a package: activating appUserModelId starts fileName with the arguments.
    public void Install(string packageFullName, string appUserModelId, string fileName, params string[] arguments) =>
      myApps[appUserModelId] = new App(packageFullName, fileName, arguments);

    public int EnableDebugging(string packageFullName, string debuggerCommandLine, IntPtr environment)
    {
      if (myApps.Values.All(a => a.PackageFullName != packageFullName))
        return E_NOTFOUND;
      myDebuggers[packageFullName] = debuggerCommandLine;
      return 0;
    }

    public int DisableDebugging(string packageFullName)
    {
      myDebuggers.TryRemove(packageFullName, out _);
      return 0;
    }

    // Starts the app; for a package with a debugger, runs the debugger's command line with `-p <pid> -tid <tid>`.
    public int ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, out uint processId)
    {
      processId = 0;
      if (!myApps.TryGetValue(appUserModelId, out var app))
        return E_NOTFOUND;
      var commandLine = string.Join(" ", app.Arguments.Append(arguments).Where(a => a != null).Prepend(app.FileName).Select(a => $"\"{a}\""));
      var hasDebugger = myDebuggers.TryGetValue(app.PackageFullName, out var debugger);
      // Under a debugger the app is held before managed code, as a launch is, until the debugger has its ids; it is started
      // as a launch is, too.
      var hr = Pinvoke.DbgShim.CreateProcessForLaunch(null, commandLine, hasDebugger, null, null, null, out var pid, out _);
      if (hr < 0)
        return hr;
      processId = (uint)pid;
      if (!hasDebugger)
        return 0;
      try
      {
        var (file, debuggerArguments) = SplitCommandLine(debugger);
        // the app's main thread: its id is the process id on Linux
        using var launcher = Process.Start(new ProcessStartInfo(file, $"{debuggerArguments} -p {pid} -tid {pid}")
          { UseShellExecute = false });
        launcher.WaitForExit();
        return Pinvoke.DbgShim.ResumeProcess(pid);
      }
      catch (Win32Exception e)
      {
        Process.GetProcessById(pid).Kill();
        return e.HResult;
      }
    }

    // As CreateProcess reads an unquoted command line: the program is the first space-separated prefix naming a file.
    private static (string, string) SplitCommandLine(string commandLine)
    {
      for (var i = commandLine.IndexOf(' '); i >= 0; i = commandLine.IndexOf(' ', i + 1))
        if (File.Exists(commandLine[..i]))
          return (commandLine[..i], commandLine[(i + 1)..]);
      return (commandLine, "");
    }
  }
}
