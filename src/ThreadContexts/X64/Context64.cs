/*
 * Maps the native x64 thread context onto explicit byte offsets for marshalling. Its accessors
 * expose the instruction, stack and frame pointers and the debug registers to the context
 * processor. All registers here are 64 bits wide, so the setters store values unchanged with no
 * narrowing. The file also declares M128A, a pair of 64-bit halves for floating-point or SIMD
 * register contents.
 */
using System.Runtime.InteropServices;

namespace Mono.Debugging.Win32.ThreadContexts.X64
{
  [StructLayout(LayoutKind.Explicit)]
  public struct Context64 : IContext
  {
    /// <summary>
    /// The six parameter home slots take bytes 0–47, which is why ContextFlags starts at 48.
    /// </summary>
    [FieldOffset(0)]
    public ulong P1Home; // registers parameters home address
    [FieldOffset(8)]
    public ulong P2Home;
    [FieldOffset(16)]
    public ulong P3Home;
    [FieldOffset(24)]
    public ulong P4Home;
    [FieldOffset(32)]
    public ulong P5Home;
    [FieldOffset(40)]
    public ulong P6Home;

    /// <summary>
    /// ContextFlags tells the native API which register groups to read or write. Only the groups
    /// named here hold valid data.
    /// </summary>
    [FieldOffset(48)]
    public ContextFlagsX64 ContextFlags;

    [FieldOffset(52)]
    public uint MxCsr;

    [FieldOffset(56)]
    public ushort Cs;
    [FieldOffset(58)]
    public ushort Ds;
    [FieldOffset(60)]
    public ushort Es;
    [FieldOffset(62)]
    public ushort Fs;
    [FieldOffset(64)]
    public ushort Gs;
    [FieldOffset(66)]
    public ushort Ss;

    [FieldOffset(68)]
    public uint EFlags;

    /// <summary>
    /// Dr0–Dr3 hold breakpoint addresses, Dr6 reports which one fired, and Dr7 enables and
    /// configures them.
    /// </summary>
    [FieldOffset(72)]
    public ulong Dr0; // debug registers, set data-breakpoints on their values
    [FieldOffset(80)]
    public ulong Dr1;
    [FieldOffset(88)]
    public ulong Dr2;
    [FieldOffset(96)]
    public ulong Dr3;
    [FieldOffset(104)]
    public ulong Dr6; // detected registers
    [FieldOffset(112)]
    public ulong Dr7;

    [FieldOffset(120)]
    public ulong Rax; // general purpose registers
    [FieldOffset(128)]
    public ulong Rcx;
    [FieldOffset(136)]
    public ulong Rdx;
    [FieldOffset(144)]
    public ulong Rbx;
    [FieldOffset(152)]
    public ulong Rsp;
    [FieldOffset(160)]
    public ulong Rbp;
    [FieldOffset(168)]
    public ulong Rsi;
    [FieldOffset(176)]
    public ulong Rdi;
    [FieldOffset(184)]
    public ulong R8;
    [FieldOffset(192)]
    public ulong R9;
    [FieldOffset(200)]
    public ulong R10;
    [FieldOffset(208)]
    public ulong R11;
    [FieldOffset(216)]
    public ulong R12;
    [FieldOffset(224)]
    public ulong R13;
    [FieldOffset(232)]
    public ulong R14;
    [FieldOffset(240)]
    public ulong R15;

    /// <summary>
    /// Bytes 256 to 1191 are not declared as fields, so those registers can't be read or written
    /// through this struct. The explicit offsets still keep the later fields in place and make the
    /// marshalled size 1232 bytes.
    /// </summary>
    [FieldOffset(248)]
    public ulong Rip; // Instruction pointer

    [FieldOffset(1192)]
    public ulong DebugControl;
    [FieldOffset(1200)]
    public ulong LastBranchToRip;
    [FieldOffset(1208)]
    public ulong LastBranchFromRip;
    [FieldOffset(1216)]
    public ulong LastExceptionToRip;
    [FieldOffset(1224)]
    public ulong LastExceptionFromRip;

    public ulong GetDr6() => Dr6;
    public ulong GetDr7() => Dr7;
    public ulong GetIp() => Rip;
    public uint GetContextFlags() => (uint)ContextFlags;
    public ulong GetSp() => Rsp;
    public ulong GetFp() => Rbp;
    /// <summary>
    /// Bit 0x100 of EFlags is the trap flag, which is set while single-stepping.
    /// </summary>
    public bool GetSingleStep() => (EFlags & 0x100) != 0;
    /// <summary>
    /// The setters store 64-bit values directly, so there is no overflow check, unlike the WOW64
    /// layout.
    /// </summary>
    public void SetSp(ulong value) => Rsp = value;
    public void SetDr0(ulong value) => Dr0 = value;
    public void SetDr1(ulong value) => Dr1 = value;
    public void SetDr2(ulong value) => Dr2 = value;
    public void SetDr3(ulong value) => Dr3 = value;
    public void SetDr7(ulong value) => Dr7 = value;
    public void SetContextFlags(ContextFlagsMask flags)
    {
      // The partial-context flags are only valid with the AMD64 architecture bit ORed in.
      ContextFlags = (ContextFlagsX64)((uint)flags | (uint)ContextFlagsX64.CONTEXT_AMD64);
    }

    public void SetIp(ulong value) => Rip = value;
  }

  // Floating-Point or SIMD Floating-Point Register
  public struct M128A
  {
    public ulong High;
    public long Low;

    public override string ToString()
    {
      return string.Format("High:{0}, Low:{1}", High, Low);
    }
  }
}
