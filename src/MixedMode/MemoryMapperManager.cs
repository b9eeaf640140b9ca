/*
 * Sets up a shared-memory channel with an LLDB process, keyed by that process's id, using
 * auto-reset events as signals and two 16 KB memory-mapped buffers for data. Debug events go into
 * one buffer, and an event tells LLDB that one is ready. Requests from LLDB arrive in the second
 * buffer, signalled by their own event. Answers overwrite that same buffer, and then the answer
 * event is set.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Util;

namespace Mono.Debugging.Win32.MixedMode {
  public class MemoryMapperManager : IDisposable {
    /// <summary>
    /// Size in bytes (16384) of each mapped buffer; every structure written or read at offset 0
    /// must fit in it.
    /// </summary>
    private const int OurBufferSize = 16 * 1024;
    private readonly MemoryMappedFile myMemMapFile;
    private readonly MemoryMappedFile myAskContextMemoryMappedFile;
    private readonly EventWaitHandle myCorDebugEventAvailable;
    private readonly EventWaitHandle myAskContextEvent;
    private readonly EventWaitHandle myAnswerContextEvent;

    public MemoryMapperManager(long lldbProcessId)
    {
      var eventAvailableName = $"DEBUG_EVENT_AVAILABLE_{lldbProcessId}";
      var lldbContinueDebugEvent = $"LLDB_EVENT_CONTINUE_{lldbProcessId}";
      var cordbgRequestAvailable = $"COR_DEBUG_REQUEST_AVAILABLE_{lldbProcessId}";
      var cordbgResponseAvailable = $"COR_DEBUG_RESPONSE_DATA_{lldbProcessId}";
      var cordbgRequestData = $"COR_DEBUG_REQUEST_DATA_{lldbProcessId}";
      var memMapNameData = $"Local\\DEBUG_EVENT_DATA_{lldbProcessId}";

      // Named kernel objects exist only on Windows; elsewhere the channels are unnamed and no
      // other party can reach them.
      var named = OperatingSystem.IsWindows();
      if (!named)
        eventAvailableName = cordbgRequestAvailable = cordbgResponseAvailable = cordbgRequestData = memMapNameData = null;

      // Only the four event names are checked, including the continue event, which is checked here
      // but never created or used by this class.
      if (named && (EventWaitHandle.TryOpenExisting(eventAvailableName, out _)
          || EventWaitHandle.TryOpenExisting(lldbContinueDebugEvent, out _)
          || EventWaitHandle.TryOpenExisting(cordbgRequestAvailable, out _)
          || EventWaitHandle.TryOpenExisting(cordbgResponseAvailable, out _)))
      {
        throw new Exception("Initialization order problem, we should have created all of these events");
      }
      
      // With auto-reset, each Set releases a single waiter and then clears itself, so one signal
      // stands for one pending item.
      myCorDebugEventAvailable = new EventWaitHandle(false, EventResetMode.AutoReset, eventAvailableName);
      myAskContextEvent = new EventWaitHandle(false, EventResetMode.AutoReset, cordbgRequestAvailable);
      myAnswerContextEvent = new EventWaitHandle(false, EventResetMode.AutoReset, cordbgResponseAvailable);
      myAskContextMemoryMappedFile = MemoryMappedFile.CreateNew(cordbgRequestData, OurBufferSize);
      myMemMapFile = MemoryMappedFile.CreateNew(memMapNameData, OurBufferSize);
    }

    public virtual void WriteEventToBeProcessedByLldb(DEBUG_EVENT @event)
    {
      using (var accessor = myMemMapFile.CreateViewAccessor())
      {
        // Each event overwrites the previous one at offset 0; signalling only after the write lets
        // LLDB read a complete structure.
        accessor.Write(0, ref @event);
        myCorDebugEventAvailable.Set();
      }
    }

    public virtual DotnetDebuggerRequest? GetLLDBRequest()
    {
      // Waits at most 1000 ms and returns null on timeout, so callers must poll in a loop.
      if (!myAskContextEvent.WaitOne(1000))
      {
        return null;
      }
        
      using (var accessor = myAskContextMemoryMappedFile.CreateViewAccessor())
      {
        accessor.Read<DotnetDebuggerRequest>(0, out var result);
        return result;
      }
    }

    public virtual unsafe void SetAnswerContext<T>(T context) {
      using (var accessor = myAskContextMemoryMappedFile.CreateViewAccessor())
      {
        // The structure is marshalled to its unmanaged layout and copied over the request just
        // read, at offset 0; the answer event is set only after the copy.
        var buff = new byte[Marshal.SizeOf<T>()];
        fixed (byte* ptr = buff)
        {
          Marshal.StructureToPtr(context, (IntPtr)ptr, false);
          accessor.WriteArray(0, buff, 0, buff.Length);
        }
        myAnswerContextEvent.Set();
      }
    }

    public void Dispose() {
      myMemMapFile.Dispose();
      myAskContextMemoryMappedFile.Dispose();
      myCorDebugEventAvailable.Dispose();
      myAskContextEvent.Dispose();
      myAnswerContextEvent.Dispose();
    }
  }
}
