/*
 * Immutable list of the threads one suspension call suspended, kept to resume them later; Plus
 * joins two lists, putting other's entries first.
 */
using System.Collections.Generic;
using System.Linq;

using Mono.Debugging.Client.Threads;

namespace Mono.Debugging.Win32.MixedMode;

public readonly record struct SuspendedThreadsDescriptor(
	IReadOnlyList<ThreadIdAndHandle> SuspendedThreads)
{
	public SuspendedThreadsDescriptor Plus(SuspendedThreadsDescriptor other)
	{
		return new SuspendedThreadsDescriptor(other.SuspendedThreads.Concat(SuspendedThreads).ToList());
	}
}
