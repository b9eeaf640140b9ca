/*
 * Maps the 32-bit x86 thread context used for WOW64 processes onto fixed byte offsets so it can be
 * marshalled to and from native memory. Getters widen the 32-bit registers to ulong. Setters
 * narrow them back: the stack and instruction pointers are checked for overflow, while debug
 * registers are truncated silently.
 */
using System.Runtime.InteropServices;

namespace Mono.Debugging.Win32.ThreadContexts.WOW64
{
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct ContextWOW64 : IContext
  {
    /// <summary>
    /// The layout is flags, Dr0–Dr3, Dr6, Dr7, a 112-byte float save area, segment registers,
    /// general registers, then 512 extended-register bytes, for 716 bytes in total.
    /// </summary>
    [FieldOffset(0)] private ContextFlagsWOWI386 ContextFlags;

    [FieldOffset( 4)] private uint Dr0;
    [FieldOffset( 8)] private uint Dr1;
    [FieldOffset(12)] private uint Dr2;
    [FieldOffset(16)] private uint Dr3;
    [FieldOffset(20)] private uint Dr6;
    [FieldOffset(24)] private uint Dr7;

    [FieldOffset(28)] private WOW64_FLOATING_SAVE_AREA FloatSave;

    [FieldOffset(140)] private uint SegGs;
    [FieldOffset(144)] private uint SegFs;
    [FieldOffset(148)] private uint SegEs;
    [FieldOffset(152)] private uint SegDs;

    [FieldOffset(156)] private uint Edi;
    [FieldOffset(160)] private uint Esi;
    [FieldOffset(164)] private uint Ebx;
    [FieldOffset(168)] private uint Edx;
    [FieldOffset(172)] private uint Ecx;
    [FieldOffset(176)] private uint Eax;
    [FieldOffset(180)] private uint Ebp;
    [FieldOffset(184)] private uint Eip;
    [FieldOffset(188)] private uint SegCs;
    [FieldOffset(192)] private uint EFlags;
    [FieldOffset(196)] private uint Esp;
    [FieldOffset(200)] private uint SegSs;

    [FieldOffset(204)] private fixed byte ExtendedRegisters[512];

    public ulong GetDr6() => Dr6;
    public ulong GetDr7() => Dr7;
    public ulong GetIp() => Eip;
    public uint GetContextFlags() => (uint)ContextFlags;
    public ulong GetSp() => Esp;
    public ulong GetFp() => Ebp;
    /// <summary>
    /// Bit 0x100 of EFlags is the x86 trap flag, which is set while single-stepping.
    /// </summary>
    public bool GetSingleStep() => (EFlags & 0x100) != 0;
    /// <summary>
    /// A value above 0xFFFFFFFF throws OverflowException, so the stack pointer is never set to a
    /// wrapped address.
    /// </summary>
    public void SetSp(ulong value) => Esp = checked((uint)value);
    /// <summary>
    /// The debug-register setters use unchecked casts, so an address above 4 GB keeps only its low
    /// 32 bits.
    /// </summary>
    public void SetDr0(ulong value) => Dr0 = (uint)value;
    public void SetDr1(ulong value) => Dr1 = (uint)value;
    public void SetDr2(ulong value) => Dr2 = (uint)value;
    public void SetDr3(ulong value) => Dr3 = (uint)value;
    public void SetDr7(ulong value) => Dr7 = (uint)value;
    public void SetContextFlags(ContextFlagsMask flags)
    {
      // The context flags need the i386 architecture bit.
      ContextFlags = (ContextFlagsWOWI386)((uint)flags | (uint)ContextFlagsWOWI386.CONTEXT_i386);
    }

    public void SetIp(ulong value) => Eip = checked((uint)value);
  }
}
