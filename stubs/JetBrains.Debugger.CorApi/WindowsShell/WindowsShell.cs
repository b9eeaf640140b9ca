// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop.WindowsShell): the Windows
// shell's package debug settings (IPackageDebugSettings) and application activation (IApplicationActivationManager).
using System;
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
    public static Func<IPackageDebugSettings> PackageDebugSettingsFactory { get; set; }
    public static Func<IApplicationActivationManager> ApplicationManagerFactory { get; set; }

    public static IPackageDebugSettings GetPackageDebugSettings() =>
      PackageDebugSettingsFactory?.Invoke() ?? throw new PlatformNotSupportedException("No package debug settings service");

    public static IApplicationActivationManager GetApplicationManager() =>
      ApplicationManagerFactory?.Invoke() ?? throw new PlatformNotSupportedException("No application activation service");
  }
}
