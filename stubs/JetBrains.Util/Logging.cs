// Stand-in for the maker's platform library (JetBrains.Util logging): loggers that write to Console.Error when the
// DEBUGGER_STUB_LOG environment variable is set, and nowhere otherwise.
using System;
using JetBrains.Util.Logging;

namespace JetBrains.Util
{
  public enum ExceptionOrigin { OuterWorld }

  public interface ILogger
  {
    string Category { get; }
    bool IsEnabled { get; }
    void Log(string level, string message, Exception exception = null);

    void Trace(string message) => Log("TRACE", message);
    void Trace(string format, params object[] args) => Log("TRACE", string.Format(format, args));
    void Verbose(string message) => Log("VERBOSE", message);
    void Info(string message) => Log("INFO", message);
    void Warn(string message) => Log("WARN", message);
    void Error(string message) => Log("ERROR", message);
    void Error(Exception exception, string message = null) => Log("ERROR", message ?? exception.Message, exception);
    void LogException(Exception exception) => Log("ERROR", exception.Message, exception);
  }

  // What WhenTrace() hands out: present only when tracing is on.
  public sealed class TraceLog
  {
    private readonly ILogger myLogger;
    internal TraceLog(ILogger logger) { myLogger = logger; }
    public bool Log(string message) { myLogger.Log("TRACE", message); return true; }
  }

  public static class ILoggerEx
  {
    public static void Trace(ILogger logger, string message) => logger.Trace(message);
    public static void Warn(this ILogger logger, Exception exception, ExceptionOrigin origin, string message) => logger.Log("WARN", $"{message} ({origin})", exception);
    public static void LogExceptionSilently(this ILogger logger, Exception exception) => logger.Log("WARN", exception.Message, exception);
    /// <summary>
    /// Any logger counts as trace-enabled whenever the environment variable is set, because this
    /// stub has one switch for all levels, unlike the platform logger, which checks the trace
    /// level.
    /// </summary>
    public static bool IsTraceEnabled(this ILogger logger) => logger.IsEnabled;
    public static TraceLog WhenTrace(this ILogger logger) => logger.IsEnabled ? new TraceLog(logger) : null;
    public static ILogger GetSublogger(this ILogger logger, string name) => Logger.GetLogger(string.IsNullOrEmpty(logger.Category) ? name : logger.Category + "." + name);

    public static T CatchAsOuterDataError<T>(this ILogger logger, Func<T> func)
    {
      try { return func(); }
      catch (Exception e) { logger.Warn(e, ExceptionOrigin.OuterWorld, "Caught"); return default; }
    }

    public static IDisposable PerformanceCookie(this ILogger logger, string name)
    {
      var start = DateTime.UtcNow;
      logger.Log("TRACE", name + " started");
      return new Cookie(() => logger.Log("TRACE", $"{name} took {(DateTime.UtcNow - start).TotalMilliseconds:F0} ms"));
    }

    private sealed class Cookie : IDisposable
    {
      private Action myAction;
      public Cookie(Action action) { myAction = action; }
      public void Dispose() { myAction?.Invoke(); myAction = null; }
    }
  }
}

namespace JetBrains.Util.Logging
{
  public static class Logger
  {
    private sealed class ConsoleLogger : ILogger
    {
      public ConsoleLogger(string category) { Category = category; }
      public string Category { get; }
      public bool IsEnabled => ourEnabled;

      public void Log(string level, string message, Exception exception = null)
      {
        if (!ourEnabled) return;
        lock (ourLock)
          Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} [{Category}] {message}{(exception == null ? "" : Environment.NewLine + exception)}");
      }
    }

    private static readonly object ourLock = new object();
    private static readonly bool ourEnabled = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DEBUGGER_STUB_LOG"));
    private static readonly ILogger ourRoot = new ConsoleLogger("");

    public static ILogger GetLogger(string category) => new ConsoleLogger(category);
    public static ILogger GetLogger(Type type) => GetLogger(type.FullName);
    public static ILogger GetLogger<T>() => GetLogger(typeof(T));
    public static void LogException(string message, Exception exception) => ourRoot.Log("ERROR", message, exception);
  }

  public static class LogEx
  {
    public static TraceLog Trace(ILogger logger) => logger.WhenTrace();
  }
}
