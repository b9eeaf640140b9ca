using System;
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace Mono.Debugging.Win32.CorDebugThreadTools
{
  /// <summary>
  /// Walks the stack with ICorDebugThread3.CreateStackWalk, which works on dumps where chain
  /// enumeration is not used.
  /// </summary>
  public class CorDumpStackWalker : ICorStackWalker
  {
    private readonly ILogger myLogger = Logger.GetLogger<CorDumpStackWalker>();

    public IReadOnlyList<ICorDebugFrame> Walk(ICorDebugThread thread)
    {
      ICorDebugThread3 thread3 = thread.QI<ICorDebugThread3>();
      if (thread3 != null)
      {
        return Walk(thread3);
      }
      // Without ICorDebugThread3 no walk is possible, so an empty list is returned instead of
      // throwing.
      myLogger.Error("Failed to cast ICorDebugThread to ICorDebugThread3");
      return EmptyArray<ICorDebugFrame>.Instance;
    }

    public IReadOnlyList<ICorDebugFrame> Walk(ICorDebugThread3 thread3)
    {
      var frames = new List<ICorDebugFrame>();
      // A failure here is outside the try block, so it is not caught by the handler below.
      thread3.CreateStackWalk(out var walk).AssertSucceeded($"thread3.CreateStackWalk(out var walk)");
      try
      {
        // A do-while loop, because the walk starts positioned on the first frame. Any nonzero
        // result from Next, including S_FALSE at the end, stops the loop.
        do
        {
          walk.GetFrame(out var frame).AssertSucceeded($"walk.GetFrame(out var frame)");
          // According to the spec https://learn.microsoft.com/en-us/dotnet/framework/unmanaged-api/debugging/icordebugstackwalk-getframe-method#remarks
          // walk.GetFrame can be null, for example if stack segment is not available.
          // Implementation skips such frames.
          if (frame != null)
          {
            frames.Add(frame);
          }
        } while (walk.Next() == 0);
      }
      catch (Exception ex)
      {
        // Don't fail on walking failures
        // For example, it can fail with COR_E_DEBUGDUMPCORRUPT
        myLogger.Error($"Failed to enumerate frames: {ex.Message}");
      }

      // After a mid-walk exception, the frames gathered so far are still returned.
      return frames;
    }
  }
}
