/*
 * Holds two separate sets of native thread suspensions made through MixedModeThreadsTracker: one
 * for evaluation and one driven by LLDB thread requests. Evaluation suspension does nothing when
 * repeated, until it is resumed. SuspendThreads rebuilds the LLDB set. Listed threads end up
 * running. Every other native thread ends up suspended, either carried over from the previous set
 * or newly suspended.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mono.Debugging.Win32.MixedMode;

public class NativeThreadsStateHolder
{
	private readonly MixedModeThreadsTracker myThreadsSuspensionController;
	/// <summary>
	/// Null means no evaluation suspension is active.
	/// </summary>
	private SuspendedThreadsDescriptor? mySuspendedForEvaluationThreadsDescriptor;
	private SuspendedThreadsDescriptor mySuspendedByLLDBRequestThreadsDescriptor;

	public NativeThreadsStateHolder(MixedModeThreadsTracker myMixedModeThreadsTracker)
	{
		myThreadsSuspensionController = myMixedModeThreadsTracker;
		// Starts as null, so the first SuspendAllUserNativeThreadsForEvaluation suspends.
		mySuspendedForEvaluationThreadsDescriptor = null;
		mySuspendedByLLDBRequestThreadsDescriptor = new SuspendedThreadsDescriptor([]);
	}

	public void SuspendAllUserNativeThreadsForEvaluation()
	{
		// A repeated call while suspended does nothing, so no thread is suspended twice for
		// evaluation.
		if (mySuspendedForEvaluationThreadsDescriptor is not null)
			return;

		mySuspendedForEvaluationThreadsDescriptor = myThreadsSuspensionController.SuspendAllUserNativeThreads();
	}
	public void ResumeSuspendedNativeThreadsForEvaluation()
	{
		if (mySuspendedForEvaluationThreadsDescriptor is not null)
			MixedModeThreadsTracker.RestoreUserNativeThreadsState(mySuspendedForEvaluationThreadsDescriptor.Value);

		mySuspendedForEvaluationThreadsDescriptor = null;
	}
	/// <summary>
	/// Example: held {1,2}, native {1,2,3,4}, keep resumed {2,3}. Thread 2 is resumed, 1 stays
	/// held, 4 is newly suspended and 3 keeps running, so the new set is {1,4}.
	/// </summary>
	public void SuspendThreads(List<ulong> myThreadsToKeepResumed)
	{
		var nativeThreads = myThreadsSuspensionController.GetNativeThreads().ToList();
		// Picks the held threads that are now to run; they are resumed below.
		var heldThreadsToResume = mySuspendedByLLDBRequestThreadsDescriptor.SuspendedThreads
			.Where(x => myThreadsToKeepResumed.Contains((ulong)x.Id)).ToList();
		var unmanagedThreadsToKeepSuspended =
			mySuspendedByLLDBRequestThreadsDescriptor.SuspendedThreads
				.Except(heldThreadsToResume).ToList();
		// Already-held threads are left out, so this holder suspends each thread only once.
		var threadIdsToSuspend = nativeThreads
			.Where(x => !myThreadsToKeepResumed.Contains((ulong)x))
			//is not in threadsToKeepSuspended
			.Where(x => unmanagedThreadsToKeepSuspended.All(thread => thread.Id != x)).ToList();


		//resume previously suspended
		MixedModeThreadsTracker.RestoreUserNativeThreadsState(
			new SuspendedThreadsDescriptor(heldThreadsToResume));
		// Held threads still to be suspended are carried into the new descriptor without another
		// SuspendThread call.
		mySuspendedByLLDBRequestThreadsDescriptor =
			myThreadsSuspensionController.SuspendNativeThreads(threadIds: threadIdsToSuspend).Plus(
				new SuspendedThreadsDescriptor(unmanagedThreadsToKeepSuspended));
	}
}
