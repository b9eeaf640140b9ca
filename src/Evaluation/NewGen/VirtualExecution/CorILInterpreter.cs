/*
 * Interprets a method's IL over debuggee values. The public Run overloads turn primitive arguments
 * into .NET values with Load. The private Run executes the opcodes with its own stack, locals and
 * program counter, and Materialize turns the result back into a debuggee value of the return type.
 * Stack entries are .NET primitives, null or ICorDebugValue objects, and ClrArithmetic computes
 * over them. Calls recurse into the private Run on the same instance, and ldfld and stfld go
 * through Field, which maps tokens of separately compiled code to the object's field by name.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.ArithmeticHandling;
using Mono.Debugging.Win32.Values;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  // Runs a method's IL over the debuggee's values without running the debuggee: the opcodes of small getters and
  // arithmetic methods. Calls within the module are interpreted in turn; a field store is refused unless state may change.
  public class CorILInterpreter(CorDebuggerSession session, IStackFrame frame, bool mayChangeState)
  {
    /// <summary>
    /// Counts the interpreted calls active on this instance: each entry to the private Run adds one
    /// and each ret takes one away, so a 65th nested call is refused.
    /// </summary>
    private int myDepth;

    public ICorDebugValue Run(ICorDebugFunction function, IEnumerable<ICorDebugValue> arguments)
    {
      var method = function.GetMethodInfo(session)?.Method ?? throw new InterpreterException("The function has no metadata");
      return Materialize(Run(function.GetModule(), method, method.GetMethodBody(), arguments.Select(Load).ToArray()), method.ReturnType);
    }

    public ICorDebugValue Run(ICorDebugModule module, IMetadataMethod method, IMethodBody body, IEnumerable<ICorDebugValue> arguments) =>
      Materialize(Run(module, method, body, arguments.Select(Load).ToArray()), method.ReturnType);

    /// <summary>
    /// IL keeps booleans as int32, so an int result of a method returning System.Boolean becomes a
    /// bool first: a getter ending in ldc.i4.1; ret yields true, not 1. Debuggee values and null
    /// pass through, and other primitives are created from their element type and bytes.
    /// </summary>
    private ICorDebugValue Materialize(object value, IMetadataType type) => value switch
    {
      null or ICorDebugValue => (ICorDebugValue) value,
      int i when type.FullName == "System.Boolean" => Materialize(i != 0, type),
      _ => new CorValueFactory().CreateValue(frame, CorPrimitives.ElementType(value.GetType()), CorPrimitives.Bytes(value)),
    };

    // A primitive is read into the matching .NET value; anything else stays a debuggee value.
    private static object Load(ICorDebugValue value) =>
      value.QI<ICorDebugGenericValue>() is { } generic && value.GetExactType().Type() is var type &&
      type is >= CorElementType.ELEMENT_TYPE_BOOLEAN and <= CorElementType.ELEMENT_TYPE_R8 or CorElementType.ELEMENT_TYPE_I or CorElementType.ELEMENT_TYPE_U
        ? CorPrimitives.Read(type, generic.GetValue())
        : value;

    private object Run(ICorDebugModule module, IMetadataMethod method, IMethodBody body, object[] args)
    {
      if (body == null) throw new InterpreterException($"{method.Name} has no IL body");
      if (++myDepth > 64) throw new InterpreterException("The interpreted calls nest too deep");
      var il = body.ILBytes;
      var locals = new object[body.LocalVariables.Length];
      var stack = new Stack<object>();
      var pc = 0;
      // Reads a little-endian int32 operand and leaves pc after it; IL branch offsets count from
      // the start of the next instruction, so adding one to pc right after its operand lands on
      // the target.
      int I4() { pc += 4; return BinaryPrimitives.ReadInt32LittleEndian(il.AsSpan(pc - 4)); }
      sbyte I1() => (sbyte) il[pc++];
      // A condition is true for true, a non-null reference or a non-zero number; null is false.
      bool IsTrue(object v) => v switch { bool b => b, ICorDebugValue r when r.QI<ICorDebugReferenceValue>() is { } reference => reference.GetValue() != 0, null => false, _ => Convert.ToInt64(v) != 0 };
      // The right operand is on top, so it is popped first: with 7 then 3 pushed, "-" gives 7 - 3
      // = 4.
      void Binary(string op) { var b = stack.Pop(); stack.Push(ClrArithmetic.Instance.Binary(op, stack.Pop(), b)); }
      while (true)
      {
        var op = il[pc++];
        switch (op)
        {
          case 0x00: break;
          // ldarg.0 to ldarg.3: the opcode's distance from 0x02 is the argument index, with this
          // at index 0 for instance methods; ldloc and stloc below are indexed the same way.
          case >= 0x02 and <= 0x05: stack.Push(args[op - 0x02]); break;
          case >= 0x06 and <= 0x09: stack.Push(locals[op - 0x06]); break;
          case >= 0x0A and <= 0x0D: locals[op - 0x0A] = stack.Pop(); break;
          case 0x0E: stack.Push(args[il[pc++]]); break;
          case 0x11: stack.Push(locals[il[pc++]]); break;
          case 0x13: locals[il[pc++]] = stack.Pop(); break;
          case 0x14: stack.Push(null); break;
          // ldc.i4.m1 to ldc.i4.8: 0x15 pushes 0x15 - 0x16 = -1, 0x16 pushes 0 and 0x1E pushes 8.
          case >= 0x15 and <= 0x1E: stack.Push(op - 0x16); break;
          // ldc.i4.s sign-extends its byte, so an operand of 0xFF pushes -1.
          case 0x1F: stack.Push((int) I1()); break;
          case 0x20: stack.Push(I4()); break;
          case 0x21: stack.Push(BinaryPrimitives.ReadInt64LittleEndian(il.AsSpan(pc))); pc += 8; break;
          case 0x23: stack.Push(BitConverter.ToDouble(il, pc)); pc += 8; break;
          case 0x25: stack.Push(stack.Peek()); break;
          case 0x26: stack.Pop(); break;
          // callvirt is handled exactly like call, running the body of the method the token names.
          case 0x28 or 0x6F: Call((uint) I4()); break;
          case 0x2A:
            myDepth--;
            // A void method returns null; otherwise the value on top of the stack is the result.
            return method.ReturnType.FullName == "System.Void" ? null : stack.Pop();
          case 0x2B: { var offset = I1(); pc += offset; break; }
          // brfalse.s (0x2C) branches when the value is false and brtrue.s (0x2D) when it is true.
          case 0x2C or 0x2D: { var offset = I1(); if (IsTrue(stack.Pop()) == (op == 0x2D)) pc += offset; break; }
          // beq.s to blt.s compare the two top values and branch on the bool ClrArithmetic
          // returns: bgt.s is 0x30, so it picks index 2, ">".
          case >= 0x2E and <= 0x32: { var offset = I1(); Binary(new[] { "==", ">=", ">", "<=", "<" }[op - 0x2E]); if ((bool) stack.Pop()) pc += offset; break; }
          case 0x38: { var offset = I4(); pc += offset; break; }
          case 0x39 or 0x3A: { var offset = I4(); if (IsTrue(stack.Pop()) == (op == 0x3A)) pc += offset; break; }
          case 0x58: Binary("+"); break;
          case 0x59: Binary("-"); break;
          case 0x5A: Binary("*"); break;
          case 0x5B: Binary("/"); break;
          case 0x5D: Binary("%"); break;
          case 0x65: stack.Push(ClrArithmetic.Instance.Binary("-", 0, stack.Pop())); break;
          // The field is read through Load, so a primitive field joins the stack as a .NET value.
          case 0x7B: stack.Push(Load(Field(stack.Pop(), method.Assembly, (uint) I4()))); break;
          case 0x7D:
          {
            var token = (uint) I4();
            var value = stack.Pop();
            // stfld pops the value first, with the object below it; with state changes disallowed
            // the evaluation stops here.
            if (!mayChangeState) throw new InterpreterException("A field store would change the debuggee's state");
            Field(stack.Pop(), method.Assembly, token).QIStrong<ICorDebugGenericValue>().SetValue(CorPrimitives.Bytes(value));
            break;
          }
          case 0xFE:
            var op2 = il[pc++];
            if (op2 is not (0x01 or 0x02 or 0x04)) throw new InterpreterException($"The opcode FE {op2:X2} is not interpreted");
            Binary(op2 == 0x01 ? "==" : op2 == 0x02 ? ">" : "<");
            // The comparison's bool is pushed as 1 or 0, as IL does, so later arithmetic and
            // branches see an int32.
            stack.Push((bool) stack.Pop() ? 1 : 0);
            break;
          default: throw new InterpreterException($"The opcode {op:X2} is not interpreted");
        }
      }

      void Call(uint token)
      {
        // The token is resolved in the metadata of the code run: compiled evaluation code names the module's methods by name.
        var callee = method.Assembly.Internals.GetMethodFromToken(new MetadataToken(token))?.Method;
        // Only methods declared in the assembly of the debuggee module are interpreted; a token
        // resolving to nothing also fails here, since its id is null.
        if (callee?.DeclaringType?.Assembly.Id != session.GetMetadataForModule(module).Assembly.Id)
          throw new InterpreterException($"The call of 0x{token:X8} outside the module is not interpreted");
        // An instance method takes its this as an extra first argument.
        var calleeArgs = new object[callee.Parameters.Length + (callee.IsStatic ? 0 : 1)];
        // Arguments are popped last first, so the first one pushed lands at index 0.
        for (var i = calleeArgs.Length - 1; i >= 0; i--) calleeArgs[i] = stack.Pop();
        var result = Run(module, callee, callee.GetMethodBody(), calleeArgs);
        if (callee.ReturnType.FullName != "System.Void") stack.Push(result);
      }
    }

    // A field of code compiled apart from the debuggee is the object's field of the same name.
    private ICorDebugValue Field(object target, IMetadataAssembly code, uint token)
    {
      var value = (ICorDebugValue) target;
      // References are followed until a non-reference value is reached; a null one raises the
      // debuggee-style NullReferenceException rather than an interpreter failure.
      while (value.QI<ICorDebugReferenceValue>() is { } reference)
      {
        if (reference.GetValue() == 0) throw new ExpectedInterpreterException("System.NullReferenceException");
        value = reference.Dereference();
      }
      var obj = value.Unwrap().QIStrong<ICorDebugObjectValue>();
      HResultsEx.AssertSucceeded(obj.GetClass(out var cls), "GetClass");
      var metadata = session.GetMetadataForModule(cls.GetModule());
      // When the running code and the object share an assembly, the token already names the
      // object's field.
      if (metadata.Assembly.Id != code.Id)
      {
        // A definition of the compiled code, or a reference (to the debuggee's type) known by its name.
        var name = (code is MetadataAssembly { Reader: var reader } && new MetadataToken(token) is { Table: MetadataTokenType.MemberRef, Handle: var handle }
                     ? reader.GetString(reader.GetMemberReference((MemberReferenceHandle) handle).Name)
                     : code.GetTypes().SelectMany(t => t.GetFields()).FirstOrDefault(f => f.Token.Value == token)?.Name) ??
          throw new InterpreterException($"The field 0x{token:X8} is not interpreted");
        HResultsEx.AssertSucceeded(cls.GetToken(out var typeToken), "GetToken");
        // Single requires exactly one field of that name in the object's class, else it throws.
        token = metadata.GetTypeInfoFromToken(new MetadataToken(typeToken)).GetFields().Single(f => f.Name == name).Token.Value;
      }
      HResultsEx.AssertSucceeded(obj.GetFieldValue(cls, token, out var field), "GetFieldValue");
      return field;
    }
  }
}
