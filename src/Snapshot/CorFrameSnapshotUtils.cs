/*
 * Turns a live stack frame into the matching CorFrameSnapshotInfo record. The function, token and
 * frame type are read first for every frame kind. A switch on the frame's runtime type then picks
 * the record class: IL frames also evaluate locals, arguments and this through the stack frame,
 * and a nested check chooses the generic variant when the frame exposes type parameters. Native
 * and internal frames record only their IP or internal frame type, and any other frame type
 * throws.
 */
using System;
using System.Linq;
using JetBrains.Util;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Snapshot
{
    public static class CorFrameSnapshotUtils
    {
        public static CorFrameSnapshotInfo CreateSnapshotInfo(this IStackFrame<ICorFrame> frame, IPresentationOptions presentationOptions)
        {
            var corFrame = frame.Frame;
            // The Safe accessors are used because these shared fields are read before the frame
            // kind is known.
            var function = corFrame.GetFunctionSafe();
            var functionToken = corFrame.GetFunctionTokenSafe();
            var frameType = corFrame.GetFrameType();

            switch (corFrame)
            {
                // Tested before the native and internal cases, so a frame implementing more than
                // one of these interfaces is recorded as IL.
                case ICorIlFrame corILFrame:
                {
                    var ipAndMappingResult = corILFrame.GetIPAndMappingResultSafe();
                    // ToArray evaluates the lazy Select right away, so values are converted while
                    // the frame is still live rather than when the snapshot is later read.
                    var locals = frame.GetLocalVariables2(presentationOptions).Select(SnapshotValueInfo.CreateFrom).ToArray();
                    var arguments = frame.GetArguments2(presentationOptions).Select(SnapshotValueInfo.CreateFrom).ToArray();
                    // The this value is converted through the same CreateFrom path as locals and
                    // arguments.
                    var thisValue = SnapshotValueInfo.CreateFrom(frame.GetThis(presentationOptions));

                    switch (corILFrame)
                    {
                        // ICorIlFrame2 frames also record their generic type parameters; other IL
                        // frames take the default branch without them.
                        case ICorIlFrame2 corILFrame2:
                        {
                            var typeParameters = corILFrame2.EnumerateTypeParameters().ToArray();
                            return new CorIlFrame2SnapshotInfo(
                                typeParameters, 
                                ipAndMappingResult,
                                locals, 
                                arguments,
                                thisValue,
                                function,
                                functionToken,
                                frameType);
                        }

                        default:
                        {
                            return new CorIlFrameSnapshotInfo(ipAndMappingResult, locals, arguments, thisValue, function, functionToken, frameType);
                        }
                    }
                }

                case ICorNativeFrame corNativeFrame:
                    return new CorNativeFrameSnapshotInfo(corNativeFrame.GetIP(), function, functionToken, frameType);

                case ICorInternalFrame corInternalFrame:
                    return new CorInternalFrameSnapshotInfo(corInternalFrame.GetInternalFrameType(), function, functionToken, frameType);
                
                default:
                    // Every frame must be IL, native or internal; any other implementation raises
                    // an ArgumentException naming its type.
                    throw new ArgumentException("Unknown type of ICorFrame: " + corFrame.GetType().Name);

            }
        }
    }
}
