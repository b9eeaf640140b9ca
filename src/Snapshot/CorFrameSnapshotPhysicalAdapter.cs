/*
 * Physical frame adapter for recorded frames that answers the this-value query from snapshot data
 * instead of the live runtime. GetThis expects a CorExceptionFrame, reads the recorded this value
 * from its snapshot info, and turns it into an unreachable value reference through
 * CreateInvalidValueReference. Any other frame type is logged as an error and handled by the base
 * adapter.
 */
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Backend;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Proxies;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.RuntimeInvocation;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.ManagedTypesWrapperServices;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Values;
using Mono.Debugging.Win32.Values.ValueReferencesRealizations.Unreachables;

namespace Mono.Debugging.Win32.Snapshot
{
    public class CorFrameSnapshotPhysicalAdapter: CorFramePhysicalAdapter
    {
        private static readonly ILogger ourLogger = Logger.GetLogger<CorFrameSnapshotPhysicalAdapter>();

        public CorFrameSnapshotPhysicalAdapter(
            IStackFrame<ICorFrame> frame,
            IValueServicesFacade<ICorValue> valueServicesFacade,
            CorDebuggerSession session) 
            : base(
                frame,
                valueServicesFacade,
                session)
        {
        }

        public override Backend.Values.ValueReferences.IValueReference<ICorValue> GetThis()
        {
            // Other frame types cannot carry snapshot data, so they fall back to the base
            // adapter's live lookup after the error is logged.
            if (!(myFrame.Frame is CorExceptionFrame corExceptionFrame))
            {
                ourLogger.Error($"Frame is expected to be instance of {nameof(CorExceptionFrame)}");
                return base.GetThis();
            }

            // A null SnapshotInfo or a null recorded this value leads to a null result, meaning no
            // this value is shown.
            var thisValue = corExceptionFrame.SnapshotInfo?.ThisValue;
            return thisValue != null
                ? CreateInvalidValueReference(thisValue, myFrame)
                : null;
        }

        /// <summary>
        /// Builds a reference that carries only the recorded name, origin, flags and declared type
        /// together with the frame's app domain and the session's type universe. It has no live
        /// value behind it, so the frame's data can still be shown after it is gone.
        /// </summary>
        public static Backend.Values.ValueReferences.IValueReference<ICorValue> CreateInvalidValueReference([NotNull] SnapshotValueInfo snapshotValueInfo, [NotNull] IStackFrame<ICorFrame> frame)
        {
            return new UnreachableSnapshotValueReference(
                snapshotValueInfo.Name,
                frame,
                snapshotValueInfo.OriginKind,
                snapshotValueInfo.DefaultFlags,
                snapshotValueInfo.DeclaredType,
                frame.GetAppDomainId(),
                frame.DebuggerSession.TypeUniverse);
        }
    }
}
