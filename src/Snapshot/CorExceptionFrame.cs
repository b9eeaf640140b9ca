/*
 * Stands in for a stack frame that exists only as recorded data, such as a frame of an exception's
 * stack trace, rather than as a live debugger frame. The constructor stores the function, frame
 * type, IL offset and optional snapshot info, and every accessor answers from those fields. The IP
 * is always reported at that offset with an exact mapping. Local and argument counts come from the
 * snapshot arrays, while every value lookup returns the same shared CorValueSnapshot.Instance
 * placeholder. No underlying ICorDebugFrame is ever exposed.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Snapshot
{
    public partial class CorExceptionFrame: ICorIlFrame2
    {
        private readonly DebugKind myDebugKind;
        private readonly ICorDebugFunction myFunction;
        private readonly ICorDebugFrameEx.CorFrameType myFrameType;
        /// <summary>
        /// Reported as the IP by both IP methods, always paired with MAPPING_EXACT.
        /// </summary>
        private readonly uint myILOffset;

        /// <summary>
        /// May be null; a null value yields zero locals, zero arguments and no type parameters.
        /// </summary>
        [CanBeNull] public readonly CorIlFrameSnapshotInfo SnapshotInfo;

        public CorExceptionFrame(DebugKind debugKind, ICorDebugFunction function, ICorDebugFrameEx.CorFrameType frameType, uint ilOffset, [CanBeNull] CorIlFrameSnapshotInfo snapshotInfo)
        {
            myDebugKind = debugKind;
            myFunction = function;
            myFrameType = frameType;
            myILOffset = ilOffset;
            SnapshotInfo = snapshotInfo;
        }

        public ICorDebugFunction GetFunctionSafe()
        {
            return myFunction;
        }

        public ICorDebugFunction GetFunction()
        {
            return myFunction;
        }

        /// <summary>
        /// Unlike GetFunctionSafe, this calls into the function, so a null function passed to the
        /// constructor throws a NullReferenceException here.
        /// </summary>
        public uint GetFunctionTokenSafe()
        {
            return myFunction.GetToken();
        }

        public ICorDebugFrameEx.CorFrameType GetFrameType()
        {
            return myFrameType;
        }

        /// <summary>
        /// Explicit ICorIlFrame implementation; there is no live ICorDebugILFrame behind a recorded
        /// frame, so it returns null.
        /// </summary>
        ICorDebugILFrame ICorIlFrame.GetCorDebugFrame()
        {
            return null;
        }

        public IpAndMappingResult GetIPAndMappingResult()
        {
            return new IpAndMappingResult(myILOffset, CorDebugMappingResult.MAPPING_EXACT);
        }

        /// <summary>
        /// Returns the same value as GetIPAndMappingResult, so this variant never yields null.
        /// </summary>
        public IpAndMappingResult? GetIPAndMappingResultSafe()
        {
            return new IpAndMappingResult(myILOffset, CorDebugMappingResult.MAPPING_EXACT);
        }

        /// <summary>
        /// A null SnapshotInfo or null Locals array gives 0; with three recorded locals the result
        /// is 3.
        /// </summary>
        public uint GetLocalsCount()
        {
            return (uint) (SnapshotInfo?.Locals?.Length ?? 0);
        }

        public uint GetArgumentsCount()
        {
            return (uint) (SnapshotInfo?.Arguments?.Length ?? 0);
        }

        /// <summary>
        /// The index is not checked against GetArgumentsCount; every index gets the same
        /// placeholder value.
        /// </summary>
        public ICorValue GetArgument(int argumentIndex)
        {
            return CorValueSnapshot.Instance;
        }

        public IList<ICorDebugType> EnumerateTypeParameters()
        {
            // Only CorIlFrame2SnapshotInfo records type parameters; a plain CorIlFrameSnapshotInfo
            // or a null SnapshotInfo gives an empty array.
            return (SnapshotInfo as CorIlFrame2SnapshotInfo)?.TypeParameters ?? Array.Empty<ICorDebugType>();
        }

        public ICorValue GetLocalVariable(int index)
        {
            return CorValueSnapshot.Instance;
        }

        public ICorDebugFrame GetCorDebugFrame()
        {
            return null;
        }

        public bool IsJustMyCodeFrame()
        {
            // Uses the debug kind captured at construction, so the answer follows the session
            // settings in force when the frame was built.
            return myFunction.IsJustMyCode(myDebugKind);
        }

        /// <summary>
        /// Always true, marking every instance as an exception-trace frame.
        /// </summary>
        public bool IsExceptionTrace => true;
    }
}
