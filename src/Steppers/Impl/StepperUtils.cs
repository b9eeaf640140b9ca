using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Steppers.Impl
{
  public static class StepperUtils
  {
    // What a step starts from: the active IL frame, its method, symbols, IL offset and the IL range
    // of the sequence point there (to the next sequence point; for the last one, to uint.MaxValue).
    public static (ICorDebugProcess process, ICorFrame frame, ICorDebugFunction function, ICorDebugModule module,
      IManagedSymbolMethod method, IModuleSymbols symbols, uint token, uint ilOffset, COR_DEBUG_STEP_RANGE? range)
      GetStepProperties(CorDebuggerSession session, ICorThread thread)
    {
      var process = session.CorProcess;
      var frame = thread.CorDebugThread.GetActiveFrame()?.ToCorFrame(session.DebugKind);
      if (frame is not ICorIlFrame ilFrame)
        return (process, frame, null, null, null, null, 0, 0, null);

      var function = ilFrame.GetFunction();
      var module = function.GetModule();
      var symbols = session.GetModuleSymbols(module);
      var method = symbols.GetSymbolMethod(function, SymbolsSourceType.Default);
      var ilOffset = ilFrame.GetIPAndMappingResult().IP;
      var current = method?.GetCurrentSequencePoint(ilOffset);
      COR_DEBUG_STEP_RANGE? range = null;
      if (current != null)
      {
        var next = method.GetNextSequencePoint(current);
        range = new COR_DEBUG_STEP_RANGE
        {
          startOffset = (uint) current.Offset,
          endOffset = next != null ? (uint) next.Offset : uint.MaxValue
        };
      }

      return (process, frame, function, module, method, symbols, function.GetToken(), ilOffset, range);
    }
  }
}
