/*
 * Keeps a table of thread ids and handles built from native create and exit debug events, and
 * suspends or resumes those threads through SuspendThread and ResumeThread. Before suspending all
 * threads or listing them, it prunes threads the session's threads manager knows. Once the runtime
 * is loaded, it also prunes the debugger helper thread, so what remains is treated as user native
 * threads. Each suspension returns a descriptor that the static RestoreUserNativeThreadsState
 * later undoes. All instance methods assert they run on the session main thread, since the table
 * is a plain Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using JetBrains.Annotations;
using JetBrains.Collections;
using JetBrains.Diagnostics;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

using Mono.Debugging.Client.Threads;

using Constants = JetBrains.Interop.WinApi.Constants;

namespace Mono.Debugging.Win32.MixedMode;

public class MixedModeThreadsTracker
{
	private const int ERROR_ACCESS_DENIED = 5;

	private readonly CorDebuggerSession mySession;
	private readonly ILogger myLogger;
	/// <summary>
	/// Maps thread id to the handle from its create event; a pruned id returns only with a new
	/// create event.
	/// </summary>
	private readonly Dictionary<long, nuint> myPossiblyNativeThreads;
	/// <summary>
	/// Stays false until the helper thread id is found and removed, so removal is retried on each
	/// refresh until then.
	/// </summary>
	private bool myDebuggerHelperThreadRemoved;

	public MixedModeThreadsTracker(CorDebuggerSession session, ILogger logger)
	{
		mySession   = session;
		myLogger         = logger;
		myPossiblyNativeThreads = new();
	}

	public unsafe void OnThreadsChange(DEBUG_EVENT @event)
	{
		mySession.QueuedTasks.AssertMainThread();

		switch ((Constants.DebugEventCode)@event.dwDebugEventCode)
		{
			case Constants.DebugEventCode.CREATE_THREAD_DEBUG_EVENT:
				// Add throws if the id is already tracked.
				myPossiblyNativeThreads.Add(@event.dwThreadId, (nuint)@event.u.CreateThread.hThread);
				break;
			case Constants.DebugEventCode.EXIT_THREAD_DEBUG_EVENT:
				myPossiblyNativeThreads.Remove(@event.dwThreadId, out _);
				break;
			// Only create and exit events are expected; any other code throws.
			default: throw new ArgumentOutOfRangeException();
		}
	}

	public SuspendedThreadsDescriptor SuspendAllUserNativeThreads()
	{
		mySession.QueuedTasks.AssertMainThread();

		RefreshUserNativeThreads();
		return SuspendNativeThreads();
	}

	/// <summary>
	/// Null threadIds means every tracked thread. No refresh happens here, so unpruned managed
	/// threads can be suspended too.
	/// </summary>
	public unsafe SuspendedThreadsDescriptor SuspendNativeThreads(
		[CanBeNull] IList<long> threadIds = null)
	{
		mySession.QueuedTasks.AssertMainThread();

		var suspendedThreads = new List<ThreadIdAndHandle>();
		foreach (var possiblyNativeThread in myPossiblyNativeThreads)
		{
			(long threadId, var handle) = possiblyNativeThread;
			if (threadIds is not null && !threadIds.Contains(threadId))
				continue;

			// SuspendThread returns the previous suspend count; every suspension made here is listed,
			// so restoring undoes exactly it.
			uint suspendResult = Kernel32Dll.SuspendThread((void*)handle);

			// uint.MaxValue is the value SuspendThread returns on failure.
			if (suspendResult == uint.MaxValue)
			{
				int lastErrorCode = Marshal.GetLastWin32Error();
				// An access-denied thread is skipped and not listed, so it will not be resumed
				// later.
				if (lastErrorCode == ERROR_ACCESS_DENIED)
				{
					myLogger.Warn(
						$"Could not suspend thread {threadId}, access denied. Consider this thread is exiting " +
						$"and continue suspending other threads.");
					continue;
				}
				// On any other failure, threads suspended so far in this call are resumed before
				// throwing, so no partial suspension remains.
				RestoreUserNativeThreadsState(new SuspendedThreadsDescriptor(suspendedThreads));
				throw new InvalidOperationException("Could not suspend thread");
			}

			suspendedThreads.Add(new ThreadIdAndHandle(threadId, handle));
		}

		return new SuspendedThreadsDescriptor(suspendedThreads);
	}

	/// <summary>
	/// Resume results are not checked; each listed handle gets exactly one ResumeThread call.
	/// </summary>
	public static unsafe void RestoreUserNativeThreadsState(SuspendedThreadsDescriptor descriptor)
	{
		foreach (var (_, handle) in descriptor.SuspendedThreads)
		{
			Kernel32Dll.ResumeThread((void*)handle);
		}
	}

	public IEnumerable<long> GetNativeThreads()
	{
		mySession.QueuedTasks.AssertMainThread();

		RefreshUserNativeThreads();
		// Lazily evaluated over the live dictionary; it reflects later changes unless the caller
		// copies it.
		return myPossiblyNativeThreads.Select(x => x.Key);
	}

	private void RefreshUserNativeThreads()
	{
		if (!myDebuggerHelperThreadRemoved && mySession.IsManagedRuntimeLoaded)
		{
			//avoid removing on each refresh
			mySession.CorProcess.GetHelperThreadID(out int helperThreadId);
			// Remove returns false while the helper id is not tracked, leaving the flag false so
			// later refreshes try again.
			myDebuggerHelperThreadRemoved = myPossiblyNativeThreads.Remove(helperThreadId);
		}


		// This runs on every refresh, so any thread the manager lists at that moment is dropped.
		foreach (var correspondingThread in mySession.ThreadsManager.Threads)
		{
			myPossiblyNativeThreads.Remove(correspondingThread.Id, out _);
		}
	}
}
