// Stand-in for the CLR debugging services' ICLRDebugging: opens the runtime of a target (a dump) as an inspect-only
// process whose threads and frames are read from the target's runtime through ClrMD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using Microsoft.Diagnostics.Runtime;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public sealed class StandInClrDebugging : ComObject, ICLRDebugging
  {
    public int OpenVirtualProcess(ulong moduleBaseAddress, ICorDebugDataTarget dataTarget,
      ICLRDebuggingLibraryProvider2 libraryProvider, out ICorDebugProcess process)
    {
      process = null;
      var reader = new TargetReader(dataTarget, moduleBaseAddress);
      using var target = new DataTarget(new CustomDataTarget(reader));
      if (target.ClrVersions.FirstOrDefault() is not { } clr) return StandInRuntime.E_INVALIDARG;
      var hr = libraryProvider.ProvideLibrary2(reader.Library("mscordaccore"), 0, 0, out var dac);
      if (hr < 0) return hr;
      // the provider's DAC is the one for this runtime: its version can't be read from the target's memory alone
      using var runtime = clr.CreateRuntime(dac, ignoreMismatch: true);
      process = StandInProcess.OfDump(runtime);
      return process == null ? StandInRuntime.E_FAIL : 0;
    }
  }

  public sealed partial class StandInProcess
  {
    // The dump's main thread is the managed thread that runs its module's entry point; on it and on each other live
    // thread, the frames of methods in modelled modules.
    internal static StandInProcess OfDump(ClrRuntime runtime)
    {
      var stacks = runtime.Threads.Where(t => t.IsAlive).ToDictionary(t => t.OSThreadId,
        t => t.EnumerateStackTrace().Where(f => f.Method != null).Reverse().ToList());
      var (mainId, frames) = stacks.FirstOrDefault(s => s.Value.Count > 0 && IsEntryPoint(s.Value[0].Method));
      if (frames == null) return null;
      var process = new StandInProcess(null, null, frames[0].Method.Type.Module.Name, (int) mainId);
      while (process.MainThread.Top != null) process.MainThread.Pop();
      foreach (var (id, stack) in stacks)
      {
        var thread = id == mainId ? process.MainThread : process.ThreadOf(id);
        foreach (var frame in stack)
          if (process.Modules.FirstOrDefault(m => m.Path == frame.Method.Type.Module.Name) is { } module)
            thread.PushFrame(module.Function(frame.Method.MetadataToken), (uint) Math.Max(0, frame.Method.GetILOffset(frame.InstructionPointer)));
      }
      return process;
    }

    private static bool IsEntryPoint(ClrMethod method)
    {
      using var pe = new PEReader(File.OpenRead(method.Type.Module.Name));
      return pe.PEHeaders.CorHeader?.EntryPointTokenOrRelativeVirtualAddress == method.MetadataToken;
    }

    private StandInThread ThreadOf(uint id)
    {
      var thread = new StandInThread(this, id);
      lock (myLock) myThreads.Add(thread);
      return thread;
    }
  }

  // ClrMD's view of a target that is known only through ICorDebugDataTarget: its memory, its threads' contexts and
  // the runtime module at the given base.
  internal sealed class TargetReader : IDataReader
  {
    private readonly ICorDebugDataTarget myTarget;
    private readonly ulong myRuntimeBase;

    public TargetReader(ICorDebugDataTarget target, ulong runtimeBase)
    {
      myTarget = target;
      myRuntimeBase = runtimeBase;
      target.GetPlatform(out var platform);
      TargetPlatform = platform is >= CorDebugPlatform.CORDB_PLATFORM_POSIX_AMD64 ? OSPlatform.Linux
        : platform is CorDebugPlatform.CORDB_PLATFORM_MAC_X86 or CorDebugPlatform.CORDB_PLATFORM_MAC_AMD64 ? OSPlatform.OSX : OSPlatform.Windows;
      Architecture = platform switch
      {
        CorDebugPlatform.CORDB_PLATFORM_WINDOWS_X86 or CorDebugPlatform.CORDB_PLATFORM_POSIX_X86 or CorDebugPlatform.CORDB_PLATFORM_MAC_X86 => Architecture.X86,
        CorDebugPlatform.CORDB_PLATFORM_WINDOWS_ARM or CorDebugPlatform.CORDB_PLATFORM_POSIX_ARM => Architecture.Arm,
        CorDebugPlatform.CORDB_PLATFORM_WINDOWS_ARM64 or CorDebugPlatform.CORDB_PLATFORM_POSIX_ARM64 => Architecture.Arm64,
        _ => Architecture.X64
      };
    }

    public string DisplayName => "ICorDebugDataTarget";
    public bool IsThreadSafe => false;
    public OSPlatform TargetPlatform { get; }
    public Architecture Architecture { get; }
    public int ProcessId => 0;
    public int PointerSize => Architecture is Architecture.X86 or Architecture.Arm ? 4 : 8;

    // A runtime library's file name on the target's platform.
    public string Library(string name) =>
      TargetPlatform == OSPlatform.Windows ? name + ".dll" : "lib" + name + (TargetPlatform == OSPlatform.OSX ? ".dylib" : ".so");

    public IEnumerable<ModuleInfo> EnumerateModules() =>
      ModuleInfo.TryCreate(this, myRuntimeBase, Library("coreclr")) is { } runtime ? new[] { runtime } : Array.Empty<ModuleInfo>();

    public bool GetThreadContext(uint threadID, uint contextFlags, Span<byte> context)
    {
      var buffer = new byte[context.Length];
      if (myTarget.GetThreadContext(threadID, contextFlags, (uint) buffer.Length, buffer) < 0) return false;
      buffer.CopyTo(context);
      return true;
    }

    public void FlushCachedData() { }

    public int Read(ulong address, Span<byte> buffer)
    {
      var bytes = new byte[buffer.Length];
      if (myTarget.ReadVirtual(address, bytes, (uint) bytes.Length, out var read) < 0) return 0;
      bytes.AsSpan(0, (int) read).CopyTo(buffer);
      return (int) read;
    }

    public bool Read<T>(ulong address, out T value) where T : unmanaged
    {
      Span<byte> bytes = stackalloc byte[Unsafe.SizeOf<T>()];
      var ok = Read(address, bytes) == bytes.Length;
      value = ok ? MemoryMarshal.Read<T>(bytes) : default;
      return ok;
    }

    public T Read<T>(ulong address) where T : unmanaged => Read(address, out T value) ? value : default;

    public bool ReadPointer(ulong address, out ulong value)
    {
      if (PointerSize == 8) return Read(address, out value);
      var ok = Read(address, out uint small);
      value = small;
      return ok;
    }

    public ulong ReadPointer(ulong address) => ReadPointer(address, out var value) ? value : 0;
  }
}
