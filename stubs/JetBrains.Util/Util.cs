// Stand-in for the maker's platform library (JetBrains.Util): small collection, string, path and platform helpers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.HabitatDetector;

namespace JetBrains.Util
{
  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = Array.Empty<T>();
  }

  public static class EmptyList<T>
  {
    public static readonly ReadOnlyCollection<T> Instance = new ReadOnlyCollection<T>(Array.Empty<T>());
    public static IList<T> InstanceList => Instance;
    public static IReadOnlyList<T> ReadOnly => Instance;
  }

  public static class EmptySet<T>
  {
    public static readonly ISet<T> Instance = new ReadOnlySet<T>(new HashSet<T>());
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(this IEnumerable<T> source) => source is ICollection<T> c ? c.Count == 0 : source is IReadOnlyCollection<T> r ? r.Count == 0 : !source.Any();
    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector) where TResult : class => source.Select(selector).Where(x => x != null);
    public static HashSet<T> ToSet<T>(this IEnumerable<T> source) => new HashSet<T>(source);
    public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items) { foreach (var item in items) collection.Add(item); }
  }

  public static class StringUtil
  {
    public static bool IsNullOrEmpty(string s) => string.IsNullOrEmpty(s);
    public static string FormatEx(this string format, params object[] args) => string.Format(format, args);
  }

  public static class ExceptionUtil
  {
    public static bool IsOperationCanceled(this Exception exception) =>
      exception is OperationCanceledException || exception is AggregateException a && a.InnerExceptions.Any(IsOperationCanceled) || exception.InnerException?.IsOperationCanceled() == true;
  }

  public static class PerfStatCookie
  {
    private sealed class Scope : IDisposable { public void Dispose() { } }
    public static IDisposable MeasureScope(string name) => new Scope();
  }

  public static class BoolEx
  {
    public static bool ToBool(this int value) => value != 0;
    public static bool ToBool(this uint value) => value != 0;
    public static int ToInt(this bool value) => value ? 1 : 0;
  }

  // Per-request data a renderer may keep; nothing here reads or writes it.
  public interface IUserDataHolder { }

  public sealed class FileSystemPath
  {
    public static readonly FileSystemPath Empty = new FileSystemPath("");
    private FileSystemPath(string path) { FullPath = path; }

    public string FullPath { get; }
    public FileSystemPath Directory => new FileSystemPath(Path.GetDirectoryName(FullPath) ?? "");

    public static FileSystemPath Parse(string path) => string.IsNullOrEmpty(path) ? Empty : new FileSystemPath(Path.GetFullPath(path));
    public static FileSystemPath operator /(FileSystemPath path, string relative) => new FileSystemPath(Path.Combine(path.FullPath, relative));

    public override string ToString() => FullPath;
  }

  public static class AssemblyEx
  {
    public static FileSystemPath GetPath(this Assembly assembly) => FileSystemPath.Parse(assembly.Location);
  }

  public static class ProcessorUtil
  {
    public static JetArchitecture ProcessArchitecture => RuntimeInformation.ProcessArchitecture switch
    {
      Architecture.X86 => JetArchitecture.X86,
      Architecture.X64 => JetArchitecture.X64,
      Architecture.Arm => JetArchitecture.Arm,
      Architecture.Arm64 => JetArchitecture.Arm64,
      _ => JetArchitecture.Unknown,
    };
  }

  public static class RuntimeInfo
  {
    public static bool IsRunningOnCore => !RuntimeInformation.FrameworkDescription.StartsWith(".NET Framework");
  }

  public static class PlatformUtil
  {
    public static bool IsRunningUnderWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static JetPlatform RuntimePlatform =>
      IsRunningUnderWindows ? JetPlatform.Windows : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? JetPlatform.MacOsX : JetPlatform.Linux;
  }
}

namespace JetBrains.Util.Collections
{
  // Reads the source lazily, once, keeping what was read for random access.
  public sealed class CachedEnumerable<T> : IEnumerable<T>
  {
    private readonly IEnumerator<T> mySource;
    private readonly List<T> myCache;

    public CachedEnumerable(IEnumerable<T> source, int capacity = 0)
    {
      mySource = source.GetEnumerator();
      myCache = new List<T>(capacity);
    }

    public T this[int index] => TryGet(index, out var item) ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public IEnumerator<T> GetEnumerator()
    {
      for (var i = 0; TryGet(i, out var item); i++) yield return item;
    }

    private bool TryGet(int index, out T item)
    {
      lock (myCache)
      {
        while (myCache.Count <= index && mySource.MoveNext()) myCache.Add(mySource.Current);
        var found = index < myCache.Count;
        item = found ? myCache[index] : default;
        return found;
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace JetBrains.Util.DataStructures
{
  public enum TriState : byte { Unknown, False, True, No = False, Yes = True }
}

namespace JetBrains.Util.InterruptableReadProcess
{
  public delegate void PumpStreamHighLevelDelegate(string chunk, bool isStderrNotStdout, ILogger logger);
}

namespace JetBrains.HabitatDetector
{
  public enum JetPlatform { Unknown, Windows, Linux, MacOsX }
  public enum JetArchitecture { Unknown, X86, X64, Arm, Arm64 }
}
