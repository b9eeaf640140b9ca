// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): the registry of debugged processes, the
// launch of real child processes with held runtime startup, and ICorDebug itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public static class StandInRuntime
  {
    public const int E_INVALIDARG = unchecked((int) 0x80070057), E_FAIL = unchecked((int) 0x80004005),
      CORDBG_E_PROCESS_TERMINATED = unchecked((int) 0x80131301), E_NOTIMPL = unchecked((int) 0x80004001);

    private class Startup
    {
      public readonly TaskCompletionSource Resumed = new(TaskCreationOptions.RunContinuationsAsynchronously);
      public string MainAssembly;
    }

    private static readonly ConcurrentDictionary<int, StandInProcess> ourProcesses = new();
    private static readonly ConcurrentDictionary<int, Startup> ourStartups = new();
    private static readonly ConcurrentDictionary<long, int> ourRegistrations = new();
    private static long ourLastToken;

    public static StandInProcess Find(int pid) => ourProcesses.TryGetValue(pid, out var process) ? process : null;

    public static bool IsRunning(int pid)
    {
      try { return !Process.GetProcessById(pid).HasExited; }
      catch (ArgumentException) { return false; }
    }

    internal static int Launch(string commandLine, bool suspend, IDictionary<string, string> environment,
      string currentDirectory, Action<string, bool> output, out int processId, out IntPtr resumeHandle)
    {
      processId = 0;
      resumeHandle = IntPtr.Zero;
      var words = SplitCommandLine(commandLine);
      if (words.Count == 0) return E_INVALIDARG;
      var info = new ProcessStartInfo(words[0], words.Skip(1))
      {
        UseShellExecute = false, WorkingDirectory = currentDirectory ?? "",
        RedirectStandardOutput = output != null, RedirectStandardError = output != null,
      };
      if (environment != null)
      {
        info.Environment.Clear();
        foreach (var (name, value) in environment) info.Environment[name] = value;
      }
      Process process;
      try { process = Process.Start(info); }
      catch (System.ComponentModel.Win32Exception e) { return unchecked((int) 0x80070000) | (e.NativeErrorCode & 0xffff); }
      if (output != null)
      {
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output(e.Data + "\n", false); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output(e.Data + "\n", true); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
      }
      var startup = new Startup { MainAssembly = MainAssemblyOf(words, currentDirectory) };
      if (!suspend) startup.Resumed.SetResult();
      ourStartups[process.Id] = startup;
      processId = process.Id;
      resumeHandle = process.Id;
      return 0;
    }

    internal static int Resume(IntPtr handle)
    {
      if (!ourStartups.TryGetValue((int) handle, out var startup)) return E_INVALIDARG;
      startup.Resumed.TrySetResult();
      return 0;
    }

    internal static int RegisterForStartup(int pid, Action<ICorDebug, int> callback, out IntPtr token)
    {
      var id = Interlocked.Increment(ref ourLastToken);
      token = (IntPtr) id;
      if (!IsRunning(pid)) return E_INVALIDARG;
      ourRegistrations[id] = pid;
      var resumed = ourStartups.TryGetValue(pid, out var startup) ? startup.Resumed.Task : Task.CompletedTask;
      resumed.ContinueWith(_ =>
      {
        if (ourRegistrations.TryRemove(id, out var _)) callback(new StandInCorDebug(), 0);
      }, TaskScheduler.Default);
      return 0;
    }

    internal static int UnregisterForStartup(IntPtr token) { ourRegistrations.TryRemove((long) token, out _); return 0; }

    internal static StandInProcess Attach(int pid, StandInCorDebug owner)
    {
      Process real;
      try { real = Process.GetProcessById(pid); }
      catch (ArgumentException) { return null; }
      if (real.HasExited) return null;
      var mainAssembly = ourStartups.TryGetValue(pid, out var startup) ? startup.MainAssembly : MainAssemblyOf(ReadCommandLine(pid), new DirectoryInfo($"/proc/{pid}/cwd").LinkTarget);
      var process = new StandInProcess(owner, real, mainAssembly);
      ourProcesses[pid] = process;
      return process;
    }

    internal static void Forget(StandInProcess process)
    {
      ourProcesses.TryRemove(new KeyValuePair<int, StandInProcess>(process.Pid, process));
      ourStartups.TryRemove(process.Pid, out _);
    }

    private static List<string> ReadCommandLine(int pid)
    {
      try { return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList(); }
      catch (Exception) { return new List<string>(); }
    }

    private static string MainAssemblyOf(List<string> words, string directory)
    {
      var candidates = words.Select(w => Path.GetFullPath(w, directory ?? Environment.CurrentDirectory));
      return candidates.FirstOrDefault(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && File.Exists(p))
             ?? candidates.Take(1).Select(p => Path.ChangeExtension(p, ".dll")).FirstOrDefault(File.Exists);
    }

    // Words of a command line; double quotes group and are dropped.
    private static List<string> SplitCommandLine(string commandLine) =>
      Regex.Matches(commandLine, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToList();
  }

  public sealed class StandInCorDebug : ComObject, ICorDebug
  {
    private StandInProcess myProcess;
    internal ICorDebugManagedCallback Handler { get; private set; }

    public int Initialize() => 0;

    public int Terminate() => 0;

    public int SetManagedHandler(ICorDebugManagedCallback callback)
    {
      Handler = callback;
      myProcess?.Start();
      return 0;
    }

    // What the debugger installed for native events and asked of attach (the runtime hands these to Windows).
    public ICorDebugUnmanagedCallback UnmanagedHandler { get; private set; }
    public int Win32Attach { get; private set; }

    public int SetUnmanagedHandler(ICorDebugUnmanagedCallback callback)
    {
      UnmanagedHandler = callback;
      return 0;
    }

    public int DebugActiveProcess(int pid, int win32Attach, out ICorDebugProcess process)
    {
      Win32Attach = win32Attach;
      process = myProcess = StandInRuntime.Attach(pid, this);
      if (myProcess == null) return StandInRuntime.E_INVALIDARG;
      if (Handler != null) myProcess.Start();
      return 0;
    }
  }
}
