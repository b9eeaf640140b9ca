/*
 * Extension methods that classify a debugger stack frame by the IL method it runs. They check
 * whether external-code info marks the frame as user code, and whether the frame is the MoveNext
 * of the "<Main>d__0" state machine. They also check whether a handler IL offset lies inside the
 * handler of a state-machine MoveNext's outermost try region. Frames that are not IL frames return
 * false, and method metadata comes from CorMetadataUtil through the session.
 */
using System;
using Mono.Debugging.Win32.Utils;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32.RuntimeEventProcessing
{
    public static class CorFrameEx
    {
        public static bool IsUserCodeHandlerFrame([CanBeNull] this Mono.Debugging.Win32.Frames.ICorFrame frame, CorDebuggerSession session, Mono.Debugging.Client.ExternalCodeInfoProvider<Win32.Frames.ICorFrame, ICorDebugType> externalCodeInfoProvider)
        {
            return externalCodeInfoProvider.GetFrameInfo(frame) == Mono.Debugging.Client.ExternalCodeInfo.UserCode;
        }

        public static bool IsMainStateMachine(this Mono.Debugging.Win32.Frames.ICorFrame frame, CorDebuggerSession session)
        {
            if (!(frame is Mono.Debugging.Win32.Frames.ICorIlFrame ilFrame)) return false;
            var method = ilFrame.GetFunction();
            var methodInfo = CorMetadataUtil.GetMethodInfo(method, session);
            // Through the null-conditional chain, missing method info or owner type compares
            // unequal, so the frame is rejected.
            if (methodInfo?.OwnerType?.Type.Name != "<Main>d__0") return false;
            return methodInfo?.Method?.Name == "MoveNext";
        }

        public static bool InCompilerGeneratedAsyncMoveNextCatchHandler(this Mono.Debugging.Win32.Frames.ICorFrame frame, CorDebuggerSession session, int handlerIlOffset)
        {
            if (!(frame is Mono.Debugging.Win32.Frames.ICorIlFrame ilFrame)) return false;
            var function = ilFrame.GetFunction();
            var functionInfo = CorMetadataUtil.GetMethodInfo(function, session);
            if (!CorDebugUtil.IsStateMachineMoveNextMethod(functionInfo))
                return false;

            // If the IL body cannot be read, the offset cannot be placed, so the answer is false.
            if (!CorDebugFunctionUtil.TryReadIlMethodBody(function, session, out var body, true))
                return false;

            var handler = GetOutermostExceptionHandler(body);
            if (handler is null)
                return false;

            // The range is half-open: with HandlerOffset 0x40 and HandlerLength 0x10, offsets 0x40
            // through 0x4F match and 0x50 does not.
            return handlerIlOffset >= handler.HandlerOffset && handlerIlOffset < handler.HandlerOffset + handler.HandlerLength;
        }

        [CanBeNull]
        static IMethodBodyExceptionHandler GetOutermostExceptionHandler(IMethodBody body)
        {
            var tryLength = -1;
            IMethodBodyExceptionHandler result = null;
            foreach (var handler in body.ExceptionHandlers)
            {
                // The comparison is strict, so on equal try lengths the first handler wins.
                // Starting at -1 lets even a zero-length try be picked, and an empty handler list
                // yields null.
                if (handler.TryLength <= tryLength) continue;

                tryLength = handler.TryLength;
                result = handler;
            }
            return result;
        }

        public static bool IsStateMachineFunction([CanBeNull] this Mono.Debugging.Win32.Frames.ICorFrame frame, [NotNull] CorDebuggerSession session)
        {
            if (!(frame is Mono.Debugging.Win32.Frames.ICorIlFrame ilFrame))
                return false;

            var function = ilFrame.GetFunction();
            return CorDebugUtil.IsStateMachineMoveNextMethod(function, session);
        }
    }
}
