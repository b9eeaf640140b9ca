/*
 * Builds, on first demand, a ClrMD view of the debuggee and shares it through the getters: the
 * DataTarget, the ClrRuntime read from it and, when the runtime exposes one, a method locator. The
 * session picks the source, loading a dump file or attaching to a live process by id. All getters
 * read one Lazy, so the first call does the work and each later call returns the same cached
 * result. A failure is logged rather than thrown, and its null result is cached too.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Microsoft.Diagnostics.Runtime;
using Microsoft.Diagnostics.Runtime.AbstractDac;
using Mono.Debugging.Autofac;

namespace Mono.Debugging.Win32
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class SosHost
  {
    [NotNull]
    private readonly CorDebuggerSession myCorDebuggerSession;

    /// <summary>
    /// Holds null when initialization failed; the tuple order is target, runtime, locator, matching
    /// Item1 to Item3 in the getters.
    /// </summary>
    private readonly Lazy<(DataTarget, ClrRuntime, IAbstractMethodLocator)?> myLazySos;

    public SosHost([NotNull] CorDebuggerSession corDebuggerSession)
    {
      myCorDebuggerSession = corDebuggerSession;
      myLazySos = new Lazy<(DataTarget, ClrRuntime, IAbstractMethodLocator)?>(Initialize);
    }

    [CanBeNull]
    public DataTarget GetDataTarget() => myLazySos.Value?.Item1;

    [CanBeNull]
    public IAbstractMethodLocator GetMethodLocator() => myLazySos.Value?.Item3;

    [CanBeNull]
    public ClrRuntime GetRuntime() => myLazySos.Value?.Item2;

    /// <summary>
    /// Drops the locator and returns target and runtime together, or null when initialization
    /// failed.
    /// </summary>
    public (DataTarget dataTarget, ClrRuntime clrRuntime)? GetSosData()
    {
      var sosData = myLazySos.Value;
      return sosData is {} ? (sosData.Value.Item1, sosData.Value.Item2) : ((DataTarget, ClrRuntime)?) null;
    }

    /// <summary>
    /// Catching here turns a failure into a null value that Lazy stores, so later calls do not
    /// retry.
    /// </summary>
    private (DataTarget, ClrRuntime, IAbstractMethodLocator)? Initialize()
    {
      try
      {
        return CreateInitializer().Initialize();
      }
      catch (Exception e)
      {
        Logger.LogException("SOS initialization failed", e);
      }

      return null;
    }

    [NotNull]
    private SosInitializer CreateInitializer()
    {
      if (myCorDebuggerSession.IsDumpDebug)
      {
        return new DumpInitializer(myCorDebuggerSession);
      }

      return new ProcessInitializer(myCorDebuggerSession);
    }

    private abstract class SosInitializer
    {
      private readonly ILogger myLogger = Logger.GetLogger<SosInitializer>();

      /// <summary>
      /// Opens the target, picks its runtime, then looks up the locator; the target is returned to
      /// the caller along with the runtime.
      /// </summary>
      public (DataTarget dataTarget, ClrRuntime clrRuntime, IAbstractMethodLocator methodLocator) Initialize()
      {
        var dataTarget = Start();
        ClrRuntime clrRuntime;
        // A target that gives no runtime is released before the error goes on.
        try
        {
          // With zero runtimes the throw disposes the target; with two or more, only a warning is
          // logged and GetRuntime takes the first one listed.
          switch (dataTarget.ClrVersions.Length)
          {
            case 0:
              throw new InvalidOperationException("Data target contains no CLR data");
            case 1:
              break;
            default:
              myLogger.Warn("Data target contains multiple runtimes");
              break;
          }

          clrRuntime = GetRuntime(dataTarget);
        }
        catch
        {
          dataTarget.Dispose();
          throw;
        }
        var clrRuntimeType = clrRuntime.GetType();

        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        // The locator comes from a non-public instance method found by name; if the runtime type
        // has no such method, or its result is not an IAbstractMethodLocator, the locator is null
        // while target and runtime are still returned.
        var tryGetMethodLocator = clrRuntimeType.GetMethod("TryGetMethodLocator", flags);

        var methodLocator = tryGetMethodLocator?.Invoke(clrRuntime, Array.Empty<object>()) as IAbstractMethodLocator;

        return (dataTarget, clrRuntime, methodLocator);
      }

      [NotNull]
      protected abstract DataTarget Start();

      [NotNull]
      private static ClrRuntime GetRuntime([NotNull] DataTarget dataTarget)
      {
        return dataTarget.ClrVersions.First().CreateRuntime();
      }
    }

    private class ProcessInitializer : SosInitializer
    {
      private readonly CorDebuggerSession myCorDebuggerSession;

      public ProcessInitializer(CorDebuggerSession corDebuggerSession)
      {
        myCorDebuggerSession = corDebuggerSession;
      }

      protected override DataTarget Start()
      {
        // Reading is refused while the session reports the process as running.
        if (myCorDebuggerSession.IsRunning)
        {
          throw new InvalidOperationException("Can't inspect a running process");
        }

        int? processId = GetProcessId();
        if (processId == null)
        {
          throw new InvalidOperationException("Coulnd not get process id");
        }

        // With suspend: false, ClrMD does not suspend the process when attaching.
        return DataTarget.AttachToProcess(processId.Value, suspend: false);
      }

      [CanBeNull]
      private int? GetProcessId() => (int?) myCorDebuggerSession.GetProcessInfo().Id;
    }

    private class DumpInitializer : SosInitializer
    {
      [NotNull] private readonly CorDebuggerSession myCorDebuggerSession;

      public DumpInitializer([NotNull] CorDebuggerSession corDebuggerSession)
      {
        myCorDebuggerSession = corDebuggerSession;
      }

      protected override DataTarget Start()
      {
        return DataTarget.LoadDump(myCorDebuggerSession.DumpLocation);
      }
    }
  }
}
