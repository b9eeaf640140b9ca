// Stand-in for the maker's IL reader library (JetBrains.Metadata.IL): decodes IL byte streams into instructions.
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using JetBrains.Metadata.Reader.API;

namespace JetBrains.Metadata.IL
{
  // Values are the ECMA-335 opcode values (two-byte opcodes as 0xFExx); names follow System.Reflection.Emit.OpCodes.
  public enum OpcodeValue : ushort
  {
    Nop = 0x0, Break, Ldarg_0, Ldarg_1, Ldarg_2, Ldarg_3, Ldloc_0, Ldloc_1, Ldloc_2, Ldloc_3, Stloc_0, Stloc_1, Stloc_2,
    Stloc_3, Ldarg_S, Ldarga_S, Starg_S, Ldloc_S, Ldloca_S, Stloc_S, Ldnull, Ldc_I4_M1, Ldc_I4_0, Ldc_I4_1, Ldc_I4_2,
    Ldc_I4_3, Ldc_I4_4, Ldc_I4_5, Ldc_I4_6, Ldc_I4_7, Ldc_I4_8, Ldc_I4_S, Ldc_I4, Ldc_I8, Ldc_R4, Ldc_R8, Dup = 0x25,
    Pop, Jmp, Call, Calli, Ret, Br_S, Brfalse_S, Brtrue_S, Beq_S, Bge_S, Bgt_S, Ble_S, Blt_S, Bne_Un_S, Bge_Un_S,
    Bgt_Un_S, Ble_Un_S, Blt_Un_S, Br, Brfalse, Brtrue, Beq, Bge, Bgt, Ble, Blt, Bne_Un, Bge_Un, Bgt_Un, Ble_Un, Blt_Un,
    Switch, Ldind_I1, Ldind_U1, Ldind_I2, Ldind_U2, Ldind_I4, Ldind_U4, Ldind_I8, Ldind_I, Ldind_R4, Ldind_R8, Ldind_Ref,
    Stind_Ref, Stind_I1, Stind_I2, Stind_I4, Stind_I8, Stind_R4, Stind_R8, Add, Sub, Mul, Div, Div_Un, Rem, Rem_Un, And,
    Or, Xor, Shl, Shr, Shr_Un, Neg, Not, Conv_I1, Conv_I2, Conv_I4, Conv_I8, Conv_R4, Conv_R8, Conv_U4, Conv_U8,
    CallVirt, Cpobj, Ldobj, Ldstr, NewObj, Castclass, Isinst, Conv_R_Un, Unbox = 0x79, Throw, Ldfld, Ldflda, Stfld,
    Ldsfld, Ldsflda, Stsfld, Stobj, Conv_Ovf_I1_Un, Conv_Ovf_I2_Un, Conv_Ovf_I4_Un, Conv_Ovf_I8_Un, Conv_Ovf_U1_Un,
    Conv_Ovf_U2_Un, Conv_Ovf_U4_Un, Conv_Ovf_U8_Un, Conv_Ovf_I_Un, Conv_Ovf_U_Un, Box, Newarr, Ldlen, Ldelema, Ldelem_I1,
    Ldelem_U1, Ldelem_I2, Ldelem_U2, Ldelem_I4, Ldelem_U4, Ldelem_I8, Ldelem_I, Ldelem_R4, Ldelem_R8, Ldelem_Ref,
    Stelem_I, Stelem_I1, Stelem_I2, Stelem_I4, Stelem_I8, Stelem_R4, Stelem_R8, Stelem_Ref, Ldelem, Stelem, Unbox_Any,
    Conv_Ovf_I1 = 0xB3, Conv_Ovf_U1, Conv_Ovf_I2, Conv_Ovf_U2, Conv_Ovf_I4, Conv_Ovf_U4, Conv_Ovf_I8, Conv_Ovf_U8,
    Refanyval = 0xC2, Ckfinite, Mkrefany = 0xC6, Ldtoken = 0xD0, Conv_U2, Conv_U1, Conv_I, Conv_Ovf_I, Conv_Ovf_U,
    Add_Ovf, Add_Ovf_Un, Mul_Ovf, Mul_Ovf_Un, Sub_Ovf, Sub_Ovf_Un, Endfinally, Leave, Leave_S, Stind_I, Conv_U,
    Arglist = 0xFE00, Ceq, Cgt, Cgt_Un, Clt, Clt_Un, Ldftn, Ldvirtftn, Ldarg = 0xFE09, Ldarga, Starg, Ldloc, Ldloca,
    Stloc, Localloc, Endfilter = 0xFE11, Unaligned, Volatile, Tailcall, Initobj, Constrained, Cpblk, Initblk,
    Rethrow = 0xFE1A, Sizeof = 0xFE1C, Refanytype, Readonly
  }

  public readonly struct ILCode
  {
    public ILCode(OpCode opCode) { OpCode = opCode; }
    public OpCode OpCode { get; }
    public OpcodeValue Value => (OpcodeValue) (ushort) OpCode.Value;
    public string Name => OpCode.Name;
    public override string ToString() => Name;
  }

  // Operand: MetadataToken for token operands, int target offset for branches, int[] for switch, else the immediate value.
  public sealed record ILInstruction(int Offset, ILCode Code, object Operand, int Size)
  {
    public override string ToString() => $"IL_{Offset:X4}: {Code} {Operand}";
  }

  public static class ILReader
  {
    private static readonly Dictionary<ushort, OpCode> ourOpCodes = new();

    static ILReader()
    {
      foreach (var field in typeof(OpCodes).GetFields())
        if (field.GetValue(null) is OpCode code && code.OpCodeType != OpCodeType.Nternal)
          ourOpCodes[(ushort) code.Value] = code;
    }

    public static IEnumerable<ILInstruction> Read(byte[] il, uint begin = 0, uint end = uint.MaxValue)
    {
      var offset = 0;
      while (offset < il.Length && offset < end)
      {
        var start = offset;
        ushort value = il[offset++];
        if (value == 0xFE) value = (ushort) (0xFE00 | il[offset++]);
        if (!ourOpCodes.TryGetValue(value, out var code)) throw new InvalidOperationException($"Invalid opcode 0x{value:X} at IL_{start:X4}");
        object operand = null;
        switch (code.OperandType)
        {
          case OperandType.InlineNone: break;
          case OperandType.ShortInlineBrTarget: operand = offset + 1 + (sbyte) il[offset]; offset += 1; break;
          case OperandType.ShortInlineI: operand = code.Value == OpCodes.Ldc_I4_S.Value ? (sbyte) il[offset] : (object) il[offset]; offset += 1; break;
          case OperandType.ShortInlineVar: operand = (int) il[offset]; offset += 1; break;
          case OperandType.InlineVar: operand = (int) BitConverter.ToUInt16(il, offset); offset += 2; break;
          case OperandType.InlineBrTarget: operand = offset + 4 + BitConverter.ToInt32(il, offset); offset += 4; break;
          case OperandType.InlineI: operand = BitConverter.ToInt32(il, offset); offset += 4; break;
          case OperandType.ShortInlineR: operand = BitConverter.ToSingle(il, offset); offset += 4; break;
          case OperandType.InlineI8: operand = BitConverter.ToInt64(il, offset); offset += 8; break;
          case OperandType.InlineR: operand = BitConverter.ToDouble(il, offset); offset += 8; break;
          case OperandType.InlineSwitch:
            var count = BitConverter.ToInt32(il, offset);
            var baseOffset = offset + 4 + 4 * count;
            var targets = new int[count];
            for (var i = 0; i < count; i++) targets[i] = baseOffset + BitConverter.ToInt32(il, offset + 4 + 4 * i);
            operand = targets;
            offset = baseOffset;
            break;
          default: operand = new MetadataToken(BitConverter.ToUInt32(il, offset)); offset += 4; break;
        }
        if (start >= begin) yield return new ILInstruction(start, new ILCode(code), operand, offset - start);
      }
    }
  }
}
