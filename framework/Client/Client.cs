/*
 * Holds the client-side types of a session: start info, target events and their arguments, and
 * catchpoints that decide whether an exception stops the debuggee. It also holds source locations,
 * a checksum match for source files, a PDB file search and the flattening of nested exceptions.
 * Catchpoint checks run in sequence: disabled or continue-on-hit first, then the handler kind,
 * then the user condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Util;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Threads;

namespace Mono.Debugging.Client
{
  public class DebuggerType
  {
  }

  public class DebuggerStartInfo
  {
    public string Command { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, never null.
    /// </summary>
    public Dictionary<string, string> EnvironmentVariables { get; set; } = new();
    public bool UseExternalConsole { get; set; }
    /// <summary>
    /// DebuggerSession.Run copies this into the session, where a non-null value means a dump is
    /// being debugged.
    /// </summary>
    public string DumpLocation { get; set; }
  }

  public class TargetExitedErrorReport
  {
  }

  public interface IRuntimeExecution
  {
  }

  public class ProcessInfo
  {
    public ProcessInfo(long? id, string name)
    {
      Id = id;
      Name = name;
    }

    public long? Id { get; }
    public string Name { get; }
    /// <summary>
    /// Reports the bitness of the debugger's own process, not of the target.
    /// </summary>
    public static bool Is64BitProcess => Environment.Is64BitProcess;
  }

  public enum TargetEventType
  {
    TargetStopped, TargetInterrupted, TargetHitBreakpoint, TargetSignaled, TargetExited,
    TargetExceptionThrown, TargetUnhandledExceptionThrown, UnhandledException, TargetReady
  }

  public class BreakEvent
  {
    public long ThreadIdToStop { get; set; }
  }

  public class TargetEventArgs : EventArgs
  {
    public TargetEventArgs(TargetEventType type) => Type = type;
    public TargetEventType Type { get; }
    /// <summary>
    /// Settable because DebuggerSession.OnTargetEvent sets it to true for the stop event types.
    /// </summary>
    public bool IsStopEvent { get; set; }
    public IThread Thread { get; set; }
    public ProcessInfo Process { get; set; }
    public BreakEvent BreakEvent { get; set; }
    public int ExitCode { get; set; }
  }

  public class ExceptionTargetEventArgs : TargetEventArgs
  {
    public ExceptionTargetEventArgs(TargetEventType type, bool isHandledByUserCode, bool isThrownFromUserCode, string exceptionName) : base(type)
    {
      IsHandledByUserCode = isHandledByUserCode;
      IsThrownFromUserCode = isThrownFromUserCode;
      ExceptionName = exceptionName;
    }

    public bool IsHandledByUserCode { get; }
    public bool IsThrownFromUserCode { get; }
    public string ExceptionName { get; }
  }

  public enum ExceptionHandlerFrameKind { UserCode, NonUserCode, ProbablyUserCodeHandlerOfAwaitedTask }

  // A break on exceptions of one type (and, optionally, its subclasses).
  public class Catchpoint : BreakEvent
  {
    /// <summary>
    /// Enabled, IncludeSubclasses and BreakIfUnhandled start true; the other switches start false.
    /// </summary>
    public Catchpoint(string exceptionName) => ExceptionName = exceptionName;
    public string ExceptionName { get; }
    public bool Enabled { get; set; } = true;
    public bool IncludeSubclasses { get; set; } = true;
    public bool BreakIfUnhandled { get; set; } = true;
    public bool BreakIfHandledByUserCode { get; set; }
    public bool BreakIfHandledByOtherCode { get; set; }
    public bool BreakOnlyIfThrownFromUserCode { get; set; }
    public bool ContinueOnHit { get; set; }
    public Func<IStackFrame, bool> Condition { get; set; }

    /// <summary>
    /// Returns null when the source condition holds, or an error message when the catchpoint wants
    /// user code and the exception came from elsewhere.
    /// </summary>
    public string ValidateCatchpointSourceAndHandlerConditions(bool thrownFromUserCode) =>
      BreakOnlyIfThrownFromUserCode && !thrownFromUserCode ? $"Exception {ExceptionName} is not thrown from user code" : null;

    // True when the handled exception does not stop: disabled, the handler kind is not asked for, or the condition fails.
    public bool ShouldContinueOnHandledCatchpoint(ExceptionHandlerFrameKind kind, ILogger logger, object session,
      Func<IStackFrame> topFrame, string typeName)
    {
      // A disabled or continue-on-hit catchpoint never stops.
      if (VerifyBreakActionOnHit())
        return true;
      // NonUserCode handlers are governed by BreakIfHandledByOtherCode; both other kinds use
      // BreakIfHandledByUserCode.
      var wanted = kind == ExceptionHandlerFrameKind.NonUserCode ? BreakIfHandledByOtherCode : BreakIfHandledByUserCode;
      if (!wanted)
        return true;
      try
      {
        // The top frame is fetched only when a condition exists. Example: with a UserCode handler,
        // BreakIfHandledByUserCode true and no condition, this returns false, so the debuggee
        // stops.
        return Condition != null && !Condition(topFrame());
      }
      catch (Exception e)
      {
        logger.Error(e, $"Failed to check the condition of the catchpoint for {typeName}");
        // A condition that throws is logged and treated as a stop.
        return false;
      }
    }

    public bool VerifyBreakActionOnHit() => !Enabled || ContinueOnHit;

    public override string ToString() => ExceptionName;
  }

  /// <summary>
  /// IsExternalCode is an alias with the same value as ExternalCode.
  /// </summary>
  public enum ExternalCodeInfo { Unknown, UserCode, ExternalCode, IsExternalCode = ExternalCode }

  public class SourceLocation
  {
    public SourceLocation(string methodName, IManagedSymbolUrl fileName, int line, int column, int endLine, int endColumn)
    {
      MethodName = methodName;
      FileName = fileName;
      Line = line;
      Column = column;
      EndLine = endLine;
      EndColumn = endColumn;
    }

    public string MethodName { get; }
    public IManagedSymbolUrl FileName { get; }
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
  }

  public interface ISourceHashCheckerProvider
  {
    SourceHashChecker GetSourceHashChecker();
  }

  // Tells whether a source file on disk is the one a document's checksum was computed for.
  public class SourceHashChecker
  {
    private readonly ILogger myLogger;

    public SourceHashChecker(ILogger logger) => myLogger = logger;

    /// <summary>
    /// Hashes the whole file and compares it with the given hash. One specific algorithm GUID
    /// selects SHA-256, and every other GUID selects SHA-1. Any failure, such as a missing file, is
    /// logged as a warning and gives false.
    /// </summary>
    public bool Matches(string path, Guid algorithm, byte[] hash)
    {
      try
      {
        using var stream = System.IO.File.OpenRead(path);
        System.Security.Cryptography.HashAlgorithm hasher = algorithm == new Guid("8829d00f-11b8-4213-878b-770e8597ac16")
          ? System.Security.Cryptography.SHA256.Create()
          : System.Security.Cryptography.SHA1.Create();
        using (hasher)
          return hasher.ComputeHash(stream).AsSpan().SequenceEqual(hash);
      }
      catch (Exception e)
      {
        myLogger.Warn($"Can't check the hash of {path}: {e.Message}");
        return false;
      }
    }
  }

  public interface ITypeDebugInfoProvider
  {
  }

  public interface IOutputAssembliesProvider
  {
    bool HasOutputProjectAssemblies();
  }

  // The names of the assemblies that the host's projects build, as the host gives them.
  [Autofac.DebuggerSessionComponent]
  public class OutputAssembliesProvider : IOutputAssembliesProvider
  {
    /// <summary>
    /// A concurrent bag, so assemblies can be added from several threads at once.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentBag<string> Assemblies { get; } = new();
    public bool HasOutputProjectAssemblies() => !Assemblies.IsEmpty;
  }

  public class PdbSearcher
  {
    public List<string> SearchPaths { get; } = new();

    /// <summary>
    /// Looks for the module's file name with a .pdb extension, first in the module's own directory
    /// and then in SearchPaths in order. It returns the first file that exists, or null. Example:
    /// bin/app.dll checks bin/app.pdb first.
    /// </summary>
    public string FindPdb(string modulePath)
    {
      var name = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(modulePath), ".pdb");
      foreach (var dir in SearchPaths.Prepend(System.IO.Path.GetDirectoryName(modulePath)))
      {
        // A null directory falls back to a relative path, so the file name alone is tried.
        var candidate = System.IO.Path.Combine(dir ?? "", name);
        if (System.IO.File.Exists(candidate))
          return candidate;
      }
      return null;
    }
  }
}

namespace Mono.Debugging.Client
{
  public static class ExceptionRenderer
  {
    // The exception itself, then its inner exceptions (all branches of aggregate ones), depth first.
    public static IEnumerable<Exception> GetAllNestedExceptions(Exception exception)
    {
      // A null exception yields nothing, which also ends recursion on a missing InnerException.
      if (exception == null)
        yield break;
      yield return exception;
      // Example: an AggregateException holding A and B, where B has inner C, yields the aggregate,
      // then A, B and C.
      var inner = exception is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>) new[] { exception.InnerException };
      foreach (var e in inner.SelectMany(GetAllNestedExceptions))
        yield return e;
    }
  }
}
