/*
 * Defines the fixed binary layout of a request that the LLDB side hands to the .NET debugger. An
 * 8-byte Type tag sits at offset 0, and a union of payload structs follows at offset 16, all
 * overlapping the same bytes. GetUnderlyingData reads the tag and returns only the payload it
 * selects, boxed; the processor matches helper commands against that object, and ToString builds
 * on it for logging. Every nested struct pins its fields with FieldOffset so the bytes line up
 * with the sender's layout. GetNextFrameRegistersTypeResult describes the three registers returned
 * for a frame-walk request.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Constants;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.WOW64;
using Mono.Debugging.Win32.ThreadContexts.X64;

namespace Mono.Debugging.Win32.MixedMode
{
    [StructLayout(LayoutKind.Explicit)]
    public partial struct DotnetDebuggerRequest
    {
        /// <summary>
        /// The tag decides which of the overlapping payload fields below holds meaningful data;
        /// bytes 8 to 15 lie unused between it and the payload.
        /// </summary>
        [FieldOffset(0)]
        public Type type;
        /// <summary>
        /// Every payload starts at the same offset 16, so writing one overwrites the others; read
        /// only the field that matches type.
        /// </summary>
        [FieldOffset(16)]
        public GetNextFrameRegistersTypeArg GetNextFrameRegistersTypeArgValue;
        [FieldOffset(16)]
        public SetBreakpoint SetBreakpointValue;
        [FieldOffset(16)]
        public SetThreadState SetThreadStateValue;
        [FieldOffset(16)]
        public SetThreadContextType SetThreadContextTypeValue;
        [FieldOffset(16)]
        public GetThreadContext GetThreadContextValue;
        [FieldOffset(16)]
        public Pause PauseValue;
        [FieldOffset(16)]
        public Detach DetachValue;
        [FieldOffset(16)]
        public DebugActiveProcess DebugActiveProcessValue;
        [FieldOffset(16)]
        public ContinueDebugEvent ContinueDebugEventValue;

        /// <summary>
        /// Maps the tag to its payload and boxes a copy of it. A tag outside the nine cases, such
        /// as 0 from a zeroed request, throws ArgumentOutOfRangeException.
        /// </summary>
        public object GetUnderlyingData()
        {
            return type switch
            {
                Type.SetBreakpointType => SetBreakpointValue,
                Type.GetNextFrameRegistersType=> GetNextFrameRegistersTypeArgValue,
                Type.SetThreadsState => SetThreadStateValue,
                Type.SetThreadContextType => SetThreadContextTypeValue,
                Type.GetThreadContextType => GetThreadContextValue,
                Type.PauseType => PauseValue,
                Type.Detach => DetachValue,
                Type.DebugActiveProcess => DebugActiveProcessValue,
                Type.ContinueFromDebugEvent => ContinueDebugEventValue,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Throws for an unknown tag too, because it goes through GetUnderlyingData.
        /// </summary>
        public override string ToString()
        {
            return $"Type: {type} UnderlyingData: {GetUnderlyingData()}";
        }

        /// <summary>
        /// Numbering starts at 1, so no member has the value 0 and an all-zero header matches no
        /// payload.
        /// </summary>
        public enum Type : UInt64
        {
            SetBreakpointType = 1,
            GetNextFrameRegistersType = 2,
            SetThreadsState = 3,
            SetThreadContextType = 4,
            GetThreadContextType = 5,
            PauseType = 6,
            Detach = 7,
            DebugActiveProcess = 8,
            ContinueFromDebugEvent = 9
        }

        [StructLayout(LayoutKind.Explicit)]
        public record struct GetNextFrameRegistersTypeArg
        {
            /// <summary>
            /// Same order as the result struct below: thread id, then the current frame's PC and
            /// SP, each 8 bytes.
            /// </summary>
            [FieldOffset(0)]
            public UInt64 ThreadId;

            [FieldOffset(8)]
            public UInt64 CurrentFramePC;

            [FieldOffset(16)]
            public UInt64 CurrentFrameSP;

            public override string ToString()
            {
                return $"GetNextFrameRegistersTypeArg {{ ThreadId = 0x{ThreadId:x8}, CurrentFramePC = 0x{CurrentFramePC:x8}, CurrentFrameSP = 0x{CurrentFrameSP:x8}";
            }
        }
        
        /// <summary>
        /// Three consecutive 8-byte registers, PC at 0, SP at 8 and FP at 16, for 24 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public record struct GetNextFrameRegistersTypeResult
        {
            [FieldOffset(0)]
            public UInt64 PC;

            [FieldOffset(8)]
            public UInt64 SP;

            [FieldOffset(16)]
            public UInt64 FP;
        }

        [StructLayout(LayoutKind.Explicit)]
        public record struct SetBreakpoint
        {
            [FieldOffset(0)]
            public UInt64 Address;

            [FieldOffset(8)]
            public bool Set;

            public override string ToString()
            {
                return $"SetBreakpoint: {{ Set : {Set}, Address : 0x{Address:X} }}";
            }
        }
        
        [StructLayout(LayoutKind.Explicit)]
        public unsafe partial struct SetThreadState
        {
            const int SIZE = 1000;

            /// <summary>
            /// Holds SIZE thread ids, 8000 bytes. The suspend list starts right after it at offset
            /// SIZE * 8, making the whole payload 16000 bytes.
            /// </summary>
            [FieldOffset(0)]
            private fixed UInt64 resumeThreads[SIZE];

            [FieldOffset(SIZE * 8)]
            private fixed UInt64 suspendThreads[SIZE];

            public override string ToString()
            {
                return "Resuming threads: " + String.Join(", ", ThreadsToResume) +
                    " Suspending threads: " + String.Join(", ", ThreadsToSuspend);
            }
        }
        
        [StructLayout(LayoutKind.Explicit)]
        public unsafe struct SetThreadContextType
        {
            /// <summary>
            /// Chooses the layout by the processor's bitness and dereferences the raw bytes as
            /// Context64 or ContextWOW64. The returned IContext therefore holds a copy, not a view
            /// of this buffer.
            /// </summary>
            public IContext GetContext(ICorContextProcessor contextProcessor)
            {
                fixed (byte* contextPtr = Context)
                    return ContextProcessorUtils.Is64Bit(contextProcessor)
                        ? *(Context64*) contextPtr
                        : *(ContextWOW64*) contextPtr;
            }

            [FieldOffset(0)]
            public UInt64 ThreadId;

            /// <summary>
            /// Starts at offset 16, leaving bytes 8 to 15 after ThreadId unused, and holds
            /// CONTEXT_SIZE raw bytes read as either context layout.
            /// </summary>
            [FieldOffset(16)]
            private fixed byte Context[CONTEXT_SIZE];

            const int CONTEXT_SIZE = 1232;

            public override string ToString()
            {
                return $"SetThreadContextType - ThreadId: {ThreadId}";
            }
        }
        
        [StructLayout(LayoutKind.Explicit)]
        public record struct GetThreadContext
        {
            [FieldOffset(0)]
            public UInt64 ThreadId;
        }
        
        [StructLayout(LayoutKind.Explicit)]
        public record struct ContinueDebugEvent
        {
            /// <summary>
            /// Two 4-byte ids packed at offsets 0 and 4, with the continue status at offset 8.
            /// </summary>
            [FieldOffset(0)]
            public uint ProcessId;
            [FieldOffset(4)]
            public uint ThreadId;
            [FieldOffset(8)]
            public DebugContinueStatus ContinueStatus;
        }
    }
}
