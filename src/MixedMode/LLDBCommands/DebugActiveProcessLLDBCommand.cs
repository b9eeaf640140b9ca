/*
 * Records that a DebugActiveProcess request arrived, which may happen at most once, then makes the
 * session's task pumper recheck its condition. RequestReceived lets other code poll that flag.
 */
using System;
using System.Threading;
using Mono.Debugging.Threading;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands;

public class DebugActiveProcessLLDBCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.DebugActiveProcess, bool>
{
	private readonly CorDebuggerSession mySession;
	/// <summary>
	/// 0 until the first request, then 1; it is a long so Interlocked can read and swap it.
	/// </summary>
	private long myDebugActiveProcessRequestReceived;

	public DebugActiveProcessLLDBCommand(CorDebuggerSession session)
	{
		mySession = session;
	}

	public override bool RequiresMainThread => false;

	public override bool Execute(DotnetDebuggerRequest.DebugActiveProcess arg)
	{
		// The atomic 0 to 1 swap means a second request, from any thread, throws.
		if (Interlocked.CompareExchange(ref myDebugActiveProcessRequestReceived, 1, 0) != 0)
			throw new InvalidOperationException(
				"Don't expect to have received more than one DebugActiveProcess requests");
		mySession.QueuedTasks.ForcePumperThreadCheckCondition();
		return true;
	}

	public bool RequestReceived()
		=> Interlocked.Read(ref myDebugActiveProcessRequestReceived) == 1;
}
