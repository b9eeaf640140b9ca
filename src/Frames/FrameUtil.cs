/*
 * Maps frames to source and origin: the sequence point at a frame's IP, whether a frame counts as
 * user or system code, and whether user code lies before a frame on a thread's stack.
 */
using System.Linq;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Frames
{
  public static class FrameUtil
  {
    public static IManagedSequencePoint GetSequencePoint(this ICorFrame frame, IModuleSymbols symbols, SymbolsSourceType sourceType, bool useBinaryOffset)
    {
      // Only IL frames with symbols have sequence points; null also results when the IP can't be
      // mapped.
      if (frame is not ICorIlFrame ilFrame || symbols == null)
        return null;
      var method = symbols.GetSymbolMethod(ilFrame.GetFunction(), sourceType);
      var ip = ilFrame.GetIPAndMappingResultSafe();
      return ip == null ? null : method?.GetCurrentSequencePoint(ip.Value.IP);
    }

    /// <summary>
    /// User only when neither the frame nor its sequence point is hidden and the provider
    /// classifies the frame as user code.
    /// </summary>
    public static StackFrameOrigin GetFrameOrigin(ICorFrame frame, IManagedSequencePoint sequencePoint, bool hidden, CorExternalCodeInfoProvider externalCodeInfoProvider) =>
      !hidden && !sequencePoint.IsHidden && externalCodeInfoProvider.GetFrameInfo(frame) == ExternalCodeInfo.UserCode
        ? StackFrameOrigin.User
        : StackFrameOrigin.System;

    public static bool HasUserCodeFramesBefore(ICorDebugThread thread, ICorDebugFrame frame, CorDebuggerSession session, CorExternalCodeInfoProvider externalCodeInfoProvider)
    {
      var frames = session.StackWalkerFactory.CreateStackWalker(session.Options.DebugKind.ToWalkerType()).Walk(thread);
      // Frames are taken in walk order up to the given one; if it is never met, the whole stack is
      // checked.
      return frames.TakeWhile(f => !Equals(f, frame))
        .Any(f => externalCodeInfoProvider.GetFrameInfo(f.ToCorFrame(session.DebugKind)) == ExternalCodeInfo.UserCode);
    }
  }
}
