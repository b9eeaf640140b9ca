/*
 * Immutable records of a stack frame's state, one class per frame kind. The base class holds the
 * function, its token and the frame type. The IL variant adds the IP mapping plus recorded locals,
 * arguments and this value, its generic subclass adds type parameters, and the native and internal
 * variants add their native IP or internal frame type. Equality requires the exact same runtime
 * type plus the shared fields, and each override then compares only its own position key. Recorded
 * values and type parameters never take part in equality, so two frames at the same IL position
 * with different locals compare equal.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Mono.Debugging.Backend;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client.Values.Proxies;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.ManagedTypesWrapperServices;
using Mono.Debugging.Win32.TypeUniverses;
using Mono.Debugging.Win32.Values;
using Mono.Debugging.Win32.Values.ValueReferencesRealizations;
using Mono.Debugging.Win32.Values.ValueReferencesRealizations.Invalid;
using Mono.Debugging.Win32.Values.ValueReferencesRealizations.Unreachables;

namespace Mono.Debugging.Win32.Snapshot
{
    /// <summary>
    /// Holds the identity fields shared by every frame kind; concrete instances come from the
    /// subclasses below.
    /// </summary>
    public abstract class CorFrameSnapshotInfo: IEquatable<CorFrameSnapshotInfo>
    {
        /// <summary>
        /// Null when the function could not be obtained; FunctionToken is stored separately so it
        /// stays available.
        /// </summary>
        [CanBeNull]
        public ICorDebugFunction Function { get; }
        public uint FunctionToken { get; }
        public ICorDebugFrameEx.CorFrameType FrameType { get; }

        protected CorFrameSnapshotInfo([CanBeNull] ICorDebugFunction function, uint functionToken, ICorDebugFrameEx.CorFrameType frameType)
        {
            Function = function;
            FunctionToken = functionToken;
            FrameType = frameType;
        }

        /// <summary>
        /// Because of the GetType check, a CorIlFrameSnapshotInfo never equals a
        /// CorIlFrame2SnapshotInfo even with identical fields. Function is compared with the static
        /// object.Equals, so two null functions match.
        /// </summary>
        public virtual bool Equals(CorFrameSnapshotInfo other)
        {
            if (other is null)
            {
                return false;
            }

            return GetType() == other.GetType()
                && Equals(Function, other.Function)
                && FunctionToken == other.FunctionToken
                && FrameType == other.FrameType;
        }

    }

    public class CorIlFrameSnapshotInfo : CorFrameSnapshotInfo
    {
        public IpAndMappingResult? IPAndMappingResult { get; }
        /// <summary>
        /// CorExceptionFrame takes its local and argument counts from the lengths of these arrays.
        /// </summary>
        public SnapshotValueInfo[] Locals { get; }
        public SnapshotValueInfo[] Arguments { get; }
        public SnapshotValueInfo ThisValue { get; }

        public CorIlFrameSnapshotInfo(
            IpAndMappingResult? ipAndMappingResult, 
            SnapshotValueInfo[] locals, 
            SnapshotValueInfo[] arguments,
            SnapshotValueInfo thisValue,
            ICorDebugFunction function,
            uint functionToken, 
            ICorDebugFrameEx.CorFrameType frameType
            ) : base(function, functionToken, frameType)
        {
            IPAndMappingResult = ipAndMappingResult;
            Locals = locals;
            Arguments = arguments;
            ThisValue = thisValue;
        }

        /// <summary>
        /// After the base check, only the IP and mapping are compared; Locals, Arguments and
        /// ThisValue are ignored. Two null IPAndMappingResult values count as equal.
        /// </summary>
        public override bool Equals(CorFrameSnapshotInfo other)
        {
            if (base.Equals(other))
            {
                // base.Equals already required the same runtime type, so this pattern match
                // succeeds whenever that check passed.
                if (other is CorIlFrameSnapshotInfo otherCorILFrameSnapshotInfo)
                {
                    return Equals(IPAndMappingResult, otherCorILFrameSnapshotInfo.IPAndMappingResult);
                }
            }
            
            return false;
        }
    }

    /// <summary>
    /// Has no Equals override, so it uses the IL rules and TypeParameters does not affect equality.
    /// </summary>
    public class CorIlFrame2SnapshotInfo : CorIlFrameSnapshotInfo
    {
        /// <summary>
        /// Never null; frames without generic parameters pass an empty array.
        /// </summary>
        [NotNull]
        public ICorDebugType[] TypeParameters { get; }

        public CorIlFrame2SnapshotInfo(
            [NotNull] ICorDebugType[] typeParameters,
            IpAndMappingResult? ipAndMappingResult,
            SnapshotValueInfo[] locals,
            SnapshotValueInfo[] arguments,
            SnapshotValueInfo thisValue,
            ICorDebugFunction function,
            uint functionToken,
            ICorDebugFrameEx.CorFrameType frameType)
            : base(ipAndMappingResult, locals, arguments, thisValue, function, functionToken, frameType)
        {
            TypeParameters = typeParameters;
        }
    }

    public class CorNativeFrameSnapshotInfo : CorFrameSnapshotInfo
    {
        public uint IP { get; }

        public CorNativeFrameSnapshotInfo(uint ip, ICorDebugFunction function, uint functionToken,
            ICorDebugFrameEx.CorFrameType frameType) : base(function, functionToken, frameType)
        {
            IP = ip;
        }

        /// <summary>
        /// Native frames are told apart by IP alone once the shared fields match.
        /// </summary>
        public override bool Equals(CorFrameSnapshotInfo other)
        {
            if (base.Equals(other))
            {
                if (other is CorNativeFrameSnapshotInfo otherCorNativeFrameSnapshotInfo)
                {
                    return IP == otherCorNativeFrameSnapshotInfo.IP;
                }
            }
                
            return false;
        }
    }

    public class CorInternalFrameSnapshotInfo : CorFrameSnapshotInfo
    {
        public CorDebugInternalFrameType InternalFrameType { get; }

        public CorInternalFrameSnapshotInfo(CorDebugInternalFrameType internalFrameType,
            ICorDebugFunction function,
            uint functionToken, ICorDebugFrameEx.CorFrameType frameType) : base(function, functionToken, frameType)
        {
            InternalFrameType = internalFrameType;
        }

        /// <summary>
        /// Internal frames are told apart by their internal frame type once the shared fields
        /// match.
        /// </summary>
        public override bool Equals(CorFrameSnapshotInfo other)
        {
            if (base.Equals(other))
            {
                if (other is CorInternalFrameSnapshotInfo otherCorInternalFrameSnapshotInfo)
                {
                    return InternalFrameType == otherCorInternalFrameSnapshotInfo.InternalFrameType;
                }
            }
                
            return false;
        }
    }
}
