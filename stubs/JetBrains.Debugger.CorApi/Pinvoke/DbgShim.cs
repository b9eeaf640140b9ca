// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.Pinvoke): the dbgshim API, doing
// dbgshim's work on Linux over the CLR debugging services that the debuggee's runtime ships (libmscordbi beside its
// libcoreclr): launch held before managed code (the diagnostics server's suspend), the runtime-startup handshake
// (two named semaphores), resume (the diagnostics IPC), the debugger object for a pid, and ICLRDebugging for dumps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Microsoft.Diagnostics.NETCore.Client;

namespace JetBrains.Debugger.CorApi.Pinvoke
{
  public delegate void RuntimeStartupCallback(ICorDebug corDebug, int hresult);

  public static unsafe class DbgShim
  {
    private const int E_INVALIDARG = unchecked((int) 0x80070057), E_FAIL = unchecked((int) 0x80004005);
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(60);
    private static readonly ConcurrentDictionary<IntPtr, bool> ourLoadedLibraries = new();
    private static readonly ConcurrentDictionary<long, CancellationTokenSource> ourRegistrations = new();
    private static long ourLastToken;

    // The process is spawned as dbgshim's runtime does it, not through System.Diagnostics.Process: the runtime's debugging
    // services wait for (and reap) the processes they debug, which Process would take for its own children's exits.
    public static int CreateProcessForLaunch(FileSystemPath dbgShim, string commandLine, bool suspend,
      IDictionary<string, string> environment, string currentDirectory, Action<string, bool> output,
      out int processId, out IntPtr resumeHandle)
    {
      processId = 0;
      resumeHandle = IntPtr.Zero;
      var argv = Regex.Matches(commandLine, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).Append(null).ToArray();
      if (argv.Length == 1) return E_INVALIDARG;
      var variables = environment == null
        ? Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string) e.Key, e => (string) e.Value)
        : new Dictionary<string, string>(environment);
      if (suspend) variables["DOTNET_DefaultDiagnosticPortSuspend"] = "1";
      var envp = variables.Select(v => $"{v.Key}={v.Value}").Append(null).ToArray();
      var actions = stackalloc byte[256]; // posix_spawn_file_actions_t
      posix_spawn_file_actions_init(actions);
      if (!string.IsNullOrEmpty(currentDirectory)) posix_spawn_file_actions_addchdir_np(actions, currentDirectory);
      var pipes = new int[4];
      if (output != null)
        for (var i = 0; i < 2; i++)
        {
          fixed (int* ends = &pipes[2 * i]) pipe(ends);
          posix_spawn_file_actions_adddup2(actions, pipes[2 * i + 1], 1 + i);
          posix_spawn_file_actions_addclose(actions, pipes[2 * i]);
        }
      var error = posix_spawnp(out var pid, argv[0], actions, IntPtr.Zero, argv, envp);
      posix_spawn_file_actions_destroy(actions);
      if (output != null)
        for (var i = 0; i < 2; i++)
        {
          close(pipes[2 * i + 1]);
          var (stream, isStdErr) = (new StreamReader(new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(pipes[2 * i], true), FileAccess.Read)), i == 1);
          new Thread(() =>
          {
            while (stream.ReadLine() is { } line) output(line + "\n", isStdErr);
          }) { IsBackground = true }.Start();
        }
      if (error != 0) return unchecked((int) 0x80070000) | (error & 0xffff);
      new Thread(() => waitpid(pid, out _, 0)) { IsBackground = true, Name = $"Exit of {pid}" }.Start();
      processId = pid;
      resumeHandle = pid;
      return 0;
    }

    // Lets a runtime held in its diagnostics server go on, once the server listens.
    public static int ResumeProcess(IntPtr resumeHandle)
    {
      var pid = (int) resumeHandle;
      if (!WaitUntil(pid, () => Directory.EnumerateFiles(Path.GetTempPath(), $"dotnet-diagnostic-{pid}-*").Any())) return E_FAIL;
      try { new DiagnosticsClient(pid).ResumeRuntime(); }
      catch (Exception e) { return e.HResult < 0 ? e.HResult : E_FAIL; }
      return 0;
    }

    public static int CloseResumeHandle(IntPtr resumeHandle) => 0;

    // The runtime posts the first semaphore when its debugger transport is up and waits on the second: the callback gets
    // the debugger object, and the runtime goes on once the debugger has attached to it (or the wait timed out).
    public static int RegisterForRuntimeStartup(FileSystemPath dbgShim, int processId, RuntimeStartupCallback callback,
      out IntPtr unregisterToken)
    {
      var id = Interlocked.Increment(ref ourLastToken);
      unregisterToken = (IntPtr) id;
      if (StartTime(processId) is not { } startTime) return E_INVALIDARG;
      var key = $"{processId:x8}{startTime:x16}";
      var (startedName, continueName) = ("/clrst" + key, "/clrco" + key);
      var started = OpenSemaphore(startedName);
      var resume = OpenSemaphore(continueName);
      if (started == IntPtr.Zero || resume == IntPtr.Zero) return E_FAIL;
      var cancellation = ourRegistrations[id] = new CancellationTokenSource();
      new Thread(() =>
      {
        try
        {
          while (sem_trywait(started) != 0)
          {
            if (cancellation.IsCancellationRequested || !IsAlive(processId)) return;
            Thread.Sleep(10);
          }
          var hr = CreateDebuggingInterfaceForProcess(dbgShim, processId, out var corDebug);
          callback(corDebug, hr);
          (corDebug as CorDebugNative)?.Attached.Task.Wait(StartupTimeout);
          sem_post(resume);
        }
        finally
        {
          foreach (var (semaphore, name) in new[] { (started, startedName), (resume, continueName) })
          {
            sem_close(semaphore);
            sem_unlink(name);
          }
        }
      }) { IsBackground = true, Name = $"Runtime startup of {processId}" }.Start();
      return 0;
    }

    public static int UnregisterForRuntimeStartup(IntPtr unregisterToken)
    {
      if (ourRegistrations.TryRemove((long) unregisterToken, out var cancellation)) cancellation.Cancel();
      return 0;
    }

    public static int CreateDebuggingInterfaceForProcess(FileSystemPath dbgShim, int processId, out ICorDebug corDebug)
    {
      corDebug = null;
      var runtime = FindRuntime(processId);
      if (runtime == null) return E_INVALIDARG;
      // The runtime's debugger transport is up once its pipe exists: an attach before that races with the runtime's startup.
      var pipe = Path.Combine(Path.GetTempPath(), $"clr-debug-pipe-{processId}-{StartTime(processId)}-in");
      if (!WaitUntil(processId, () => File.Exists(pipe))) return E_FAIL;
      var create = (delegate* unmanaged<int, int, char*, IntPtr, IntPtr*, int>) GetExport(runtime.Value.Directory, "CoreCLRCreateCordbObjectEx");
      IntPtr cordb;
      var hr = create(4, processId, null, (IntPtr) runtime.Value.Base, &cordb);
      if (hr < 0) return hr;
      hr = Marshal.QueryInterface(cordb, typeof(ICorDebug).GUID, out var pointer);
      Marshal.Release(cordb);
      corDebug = hr < 0 ? null : CorNativeObject.Wrap<ICorDebug>(pointer);
      return hr;
    }

    public static int CLRCreateInstance(out ICLRDebugging clrDebugging)
    {
      clrDebugging = new ClrDebuggingNative();
      return 0;
    }

    // The folder and load address of the process's libcoreclr.so.
    private static (string Directory, ulong Base)? FindRuntime(int processId)
    {
      string[] maps;
      try { maps = File.ReadAllLines($"/proc/{processId}/maps"); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
      var lines = maps.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length >= 6 && f[5].EndsWith("/libcoreclr.so")).ToList();
      if (lines.Count == 0) return null;
      return (Path.GetDirectoryName(lines[0][5]), lines.Min(f => Convert.ToUInt64(f[0].Split('-')[0], 16)));
    }

    // An export of the libmscordbi of a runtime folder; the library's DllMain runs once, as the loader on Windows does.
    internal static IntPtr GetExport(string runtimeDirectory, string name)
    {
      var library = NativeLibrary.Load(Path.Combine(runtimeDirectory, "libmscordbi.so"));
      if (ourLoadedLibraries.TryAdd(library, true))
        ((delegate* unmanaged<IntPtr, int, IntPtr, int>) NativeLibrary.GetExport(library, "DllMain"))(library, 1, IntPtr.Zero);
      return NativeLibrary.GetExport(library, name);
    }

    // False when the process ended or the startup timeout passed first.
    private static bool WaitUntil(int pid, Func<bool> condition)
    {
      var deadline = DateTime.UtcNow + StartupTimeout;
      while (!condition())
      {
        if (!IsAlive(pid) || DateTime.UtcNow > deadline) return false;
        Thread.Sleep(10);
      }
      return true;
    }

    // A process's start time (field 22 of its stat, in clock ticks), which the runtime's names for it carry.
    private static ulong? StartTime(int pid) => Stat(pid) is { } stat ? ulong.Parse(stat.Split(' ')[20]) : null;

    internal static bool IsAlive(int pid) => Stat(pid) is { } stat && !stat.StartsWith(" Z");

    // The fields of /proc/<pid>/stat after the command name.
    private static string Stat(int pid)
    {
      try { return File.ReadAllText($"/proc/{pid}/stat").Split(')')[1]; }
      catch (IOException) { return null; }
    }

    private static IntPtr OpenSemaphore(string name)
    {
      const int O_CREAT = 0x40, O_EXCL = 0x80;
      var semaphore = sem_open(name, O_CREAT | O_EXCL, 438 /* 0666 */, 0);
      if (semaphore == -1 /* SEM_FAILED */ && sem_unlink(name) == 0) semaphore = sem_open(name, O_CREAT | O_EXCL, 438, 0);
      return semaphore == -1 ? IntPtr.Zero : semaphore;
    }

    [DllImport("libc")] private static extern int posix_spawnp(out int pid, string file, byte* fileActions, IntPtr attributes, string[] argv, string[] envp);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_init(byte* fileActions);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_destroy(byte* fileActions);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_addchdir_np(byte* fileActions, string path);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_adddup2(byte* fileActions, int fd, int newFd);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_addclose(byte* fileActions, int fd);
    [DllImport("libc")] private static extern int pipe(int* fds);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int waitpid(int pid, out int status, int options);
    [DllImport("libc")] private static extern IntPtr sem_open(string name, int oflag, uint mode, uint value);
    [DllImport("libc")] private static extern int sem_trywait(IntPtr semaphore);
    [DllImport("libc")] private static extern int sem_post(IntPtr semaphore);
    [DllImport("libc")] private static extern int sem_close(IntPtr semaphore);
    [DllImport("libc")] private static extern int sem_unlink(string name);
  }

  // ICLRDebugging as dbgshim gives it: opens the runtime found in a target through the libmscordbi that the library
  // provider finds, over the debugger's data target.
  internal sealed unsafe class ClrDebuggingNative : SharpGen.Runtime.ComObject, ICLRDebugging
  {
    private struct ClrDebuggingVersion { public ushort StructVersion, Major, Minor, Build, Revision; }

    public int OpenVirtualProcess(ulong moduleBaseAddress, ICorDebugDataTarget dataTarget,
      ICLRDebuggingLibraryProvider2 libraryProvider, out ICorDebugProcess process)
    {
      process = null;
      var hr = libraryProvider.ProvideLibrary2("libmscordbi.so", 0, 0, out var dbi);
      if (hr < 0) return hr;
      hr = libraryProvider.ProvideLibrary2("libmscordaccore.so", 0, 0, out var dac);
      if (hr < 0) return hr;
      var open = (delegate* unmanaged<ulong, IntPtr, char*, ClrDebuggingVersion*, Guid*, IntPtr*, int*, int>)
        DbgShim.GetExport(Path.GetDirectoryName(dbi), "OpenVirtualProcessImpl2");
      var version = new ClrDebuggingVersion { Major = 4 };
      var iid = typeof(ICorDebugProcess).GUID;
      IntPtr result;
      int flags;
      fixed (char* dacPath = dac)
        hr = open(moduleBaseAddress, ManagedCallbackNative.CreateDataTarget(dataTarget), dacPath, &version, &iid, &result, &flags);
      process = hr < 0 ? null : CorNativeObject.Wrap<ICorDebugProcess>(result);
      return hr;
    }
  }
}
