/*
 * Stops the Cor debug process on creation and continues it on disposal, so a using block runs
 * while it is stopped.
 */
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.MixedMode;

public readonly struct SynchronizeCorProcessCookie : System.IDisposable
{
    private readonly ICorDebugProcess myProcess;

    public SynchronizeCorProcessCookie(ICorDebugProcess process)
    {
        myProcess = process;
        process.Stop(0);
    }
    
	public void Dispose()
	{
        myProcess.Continue(0);
    }
}
