/*
 * Payload types of DotnetDebuggerRequest: empty markers Pause, Detach and DebugActiveProcess, and
 * SetThreadState's thread lists read from its fixed id buffers.
 */
using System.Collections.Generic;

namespace Mono.Debugging.Win32.MixedMode
{
  public partial struct DotnetDebuggerRequest
  {
    public record struct Pause;

    public record struct Detach;

    public record struct DebugActiveProcess;

    public unsafe partial struct SetThreadState
    {
      // Each list ends at the first zero id, since no thread has id 0.
      public IReadOnlyList<ulong> ThreadsToResume
      {
        // fixed pins the buffer for the pointer read.
        get { fixed (ulong* ids = resumeThreads) return ReadIds(ids); }
      }

      public IReadOnlyList<ulong> ThreadsToSuspend
      {
        get { fixed (ulong* ids = suspendThreads) return ReadIds(ids); }
      }

      private static List<ulong> ReadIds(ulong* ids)
      {
        var result = new List<ulong>();
        // At most SIZE ids are read: a buffer {5, 9, 0, ...} gives [5, 9], and one with no zero
        // gives all SIZE ids.
        for (var i = 0; i < SIZE && ids[i] != 0; i++)
          result.Add(ids[i]);
        return result;
      }
    }
  }
}
