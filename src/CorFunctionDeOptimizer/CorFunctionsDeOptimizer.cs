/*
 * Decides whether one function's JIT optimizations should be disabled and, if so, disables them
 * through ICorDebugFunction5. Deoptimization needs the session option and a supported runtime.
 * Even then, the function is left alone if the interface is missing, if its module may be
 * debug-compiled, or if optimizations are already off. The Safe entry point routes the work
 * through the logger's CatchAsOuterDataError wrapper. The result is true only when
 * DisableOptimizations succeeded.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics;
using JetBrains.UI.Interop;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.CorFunctionDeOptimizer
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorFunctionsDeOptimizer : ICorFunctionDeOptimizer
  {

    [NotNull, ItemNotNull] private readonly CorDebuggerSession mySession;
    [NotNull] private readonly ExternalCodeInfoProvider<Frames.ICorFrame, ICorDebugType> myExternalCodeInfoProvider;
    [NotNull] private readonly ILogger myLogger;

    public CorFunctionsDeOptimizer([NotNull, ItemNotNull] CorDebuggerSession session,
      [NotNull] ExternalCodeInfoProvider<Frames.ICorFrame, ICorDebugType> externalCodeInfoProvider,
      [NotNull] ILogger logger)
    {
      mySession = session;
      myExternalCodeInfoProvider = externalCodeInfoProvider;
      myLogger = logger;
    }

    public bool IsDeOptimizationIsEnabled(ulong appDomainId)
    {
      return mySession.Options.DeOptimizeMethodsOnStepInAndMethodsWithBreakpoints && IsRuntimeSupported(appDomainId);
    }

    private bool IsRuntimeSupported(ulong appDomainId)
    {
      // A null version means the app domain's runtime could not be identified, and that case keeps
      // deoptimization off.
      var version = RuntimeVersionUtil.GetRuntimeVersion(mySession.AppDomainsManager, appDomainId);
      if (version == null)
      {
        myLogger.Warn("Can't determine runtime version. Treat runtime as not supported for deoptimization");
        return false;
      }

      if (version < RuntimeVersionUtil.NET_8_VERSION)
      {
        return false;
      }

      // Example: .NET 8 passes on Windows but fails elsewhere, while .NET 9 or later passes on any
      // platform.
      return (PlatformUtil.IsRunningUnderWindows || version >= RuntimeVersionUtil.NET_9_VERSION);
    }

    public bool DeOptimizeIfNeededSafe(ICorDebugFunction function, CorModuleInfo corModuleInfo)
    {
      return myLogger.CatchAsOuterDataError(() => DeOptimizeIfNeeded(function, corModuleInfo));
    }

    private bool DeOptimizeIfNeeded(ICorDebugFunction function, IModuleInfo corModuleInfo)
    {
      if (!IsDeOptimizationIsEnabled(corModuleInfo.AppDomain.Id))
      {
        return false;
      }

      myLogger.WhenTrace()?.Log("Checking to deoptimize function");
      ICorDebugFunction5 function5 = function.QueryInterfaceOrNull<ICorDebugFunction5>();
      if (function5 == null)
      {
        myLogger.WhenTrace()?.Log("Function doesn't implement ICorDebugFunction5 interface. Exiting");
        return false;
      }

      // Modules that are, or might be, built debug-friendly are assumed to hold unoptimized code,
      // so nothing is disabled for them.
      if (IsMayBeDebugCompiledAssembly(corModuleInfo))
      {
        myLogger.WhenTrace()?.Log(
          "Function is owned by a module which is marked as debug-friednly or we couldn't determine this fact. Suppose that the code inside this module is not optimized. Exiting.");
        return false;
      }

      // The returned HRESULT is cast to HResults to test for failure. After a failure the out
      // value is not used, and the method returns false.
      if (((HResults)function5.AreOptimizationsDisabled(out bool disabled)).Failed())
      {
        myLogger.Warn("AreOptimizationsDisabled failed. Exiting");
        return false;
      }

      if (disabled)
      {
        myLogger.WhenTrace()?.Log("Optimizations are already disabled. Exiting");
        return false;
      }

      // A successful call here is the only path through this method that returns true.
      if (((HResults)function5.DisableOptimizations()).Failed())
      {
        myLogger.Warn(
          $"Error on disabling optimisations for : {function.GetModule().GetNameSafe()} module, function: {function.GetToken()}");
        return false;
      }
      else
      {
        myLogger.WhenTrace()?.Log("DisableOptimizations is succesfully called");
      }

      return true;
    }

    /// <summary>
    /// Returns true when the module should be left alone. The Roslyn debug-friendly check answers
    /// first when it can decide. If it cannot, a missing assembly name counts as true. Otherwise
    /// the result is true unless the external-code provider classifies the assembly as
    /// ExternalCode.
    /// </summary>
    private bool IsMayBeDebugCompiledAssembly(IModuleInfo corModuleInfo)
    {
      using (PerfStatCookie.MeasureScope("IsMayBeDebugCompiledAssembly"))
      {
        bool? maybeDebugCompiled = corModuleInfo.IsRoslynCompiledAsDebugFriendly();
        if (maybeDebugCompiled != null)
        {
          return maybeDebugCompiled.Value;
        }

        myLogger.WhenTrace()?.Log(
          "Can't determine whether it is a debug compiled assembly by checking $DebuggableAttribute");
        var assemblyNameInfo = corModuleInfo.Metadata?.MetadataAssembly?.AssemblyName;
        // Without an assembly name the external-code lookup cannot run, so the module is treated
        // as possibly debug-compiled.
        if (assemblyNameInfo == null)
        {
          return true;
        }
        using
          (myLogger.PerformanceCookie(
            $"Obtaining info whether the assembly \"{assemblyNameInfo}\" is external code"))
        {
          var externalCodeInfo = myExternalCodeInfoProvider.GetExternalCodeInfoUsingAssembly(assemblyNameInfo);
          // Unknown still returns true below, so only a confirmed ExternalCode assembly goes on to
          // deoptimization. The trace message records this case only.
          if (externalCodeInfo == ExternalCodeInfo.Unknown)
          {
            myLogger.WhenTrace()?.Log(
              "We won't do de-optimization for this function since we are not sure this function is in external code");
          }

          return externalCodeInfo != ExternalCodeInfo.ExternalCode;
        }
      }
    }
  }
}
