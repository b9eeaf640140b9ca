/*
 * Answers a detach request by sending a termination event to the mixed-mode events processing
 * thread and reporting success, without needing the main thread.
 */
namespace Mono.Debugging.Win32.MixedMode.LLDBCommands;

public class DetachLLDBCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.Detach, bool>
{
	private readonly MixedModeEventsProcessingThread myProcessingThread;

	public DetachLLDBCommand(MixedModeEventsProcessingThread processingThread)
	{
		myProcessingThread = processingThread;
	}

	public override bool RequiresMainThread => false;

	public override bool Execute(DotnetDebuggerRequest.Detach arg)
	{
		myProcessingThread.SendTerminationEvent();
		return true;
	}
}
