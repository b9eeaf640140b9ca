/*
 * Defines the 32-bit context flags, each group OR-ed with the i386 marker bit, and the x87 save
 * area laid out in declared order to match the native struct.
 */
using System;
using System.Runtime.InteropServices;

namespace Mono.Debugging.Win32.ThreadContexts.WOW64
{
  [Flags]
  public enum ContextFlagsWOWI386 : uint
  {
    CONTEXT_i386 = 0x10000,
    CONTEXT_CONTROL = CONTEXT_i386 | 0x1,
    CONTEXT_INTEGER = CONTEXT_i386 | 0x2,
    CONTEXT_SEGMENTS = CONTEXT_i386 | 0x4,
    CONTEXT_FLOATING_POINT = CONTEXT_i386 | 0x8,
    CONTEXT_DEBUG_REGISTERS = CONTEXT_i386 | 0x10,
    CONTEXT_EXTENDED_REGISTERS = CONTEXT_i386 | 0x20,
    CONTEXT_ALL = CONTEXT_i386 | 0x3F
  }

  // The x87 save area of the 32-bit CONTEXT: 112 bytes.
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct WOW64_FLOATING_SAVE_AREA
  {
    public uint ControlWord;
    public uint StatusWord;
    public uint TagWord;
    public uint ErrorOffset;
    public uint ErrorSelector;
    public uint DataOffset;
    public uint DataSelector;
    /// <summary>
    /// Seven uints before and one after give 28 + 80 + 4 = 112; fixed keeps the array inline, so it
    /// counts in the size.
    /// </summary>
    public fixed byte RegisterArea[80];
    public uint Cr0NpxState;
  }
}
