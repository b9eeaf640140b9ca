/*
 * Tests Edit and Continue: active statements and applying a new method body. SquareDelta compiles
 * the debuggee source with Roslyn twice, once unchanged and once with Square's body replaced. It
 * builds a baseline from the debuggee DLL and emits the difference, returning the metadata and IL
 * deltas with the module's version id and the updated method's token. Statements reads the
 * session's active statements by blocking on the task, and CallSquare func-evals a method, given
 * by token, with the argument 5. A session created without EditAndContinueEnabled refuses the
 * active statement query.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using Debugger.Common.EnC;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorMethodCalls;
using Xunit;
using static Tests.DebugSession;

namespace Tests
{
  public class J15_EncTests
  {
    // Roslyn's delta giving Program.Square a new body.
    private static EnCDelta SquareDelta(string body, out uint token)
    {
      var source = File.ReadAllText(DebuggeeSource());
      SyntaxTree Parse(string text) => CSharpSyntaxTree.ParseText(SourceText.From(text, Encoding.UTF8));
      // The old compilation references every System*.dll in the runtime's directory and is built
      // as a Debug console application.
      var old = CSharpCompilation.Create("Debuggee", [Parse(source)],
        Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location), "System*.dll").Select(p => MetadataReference.CreateFromFile(p)),
        new(OutputKind.ConsoleApplication, optimizationLevel: OptimizationLevel.Debug));
      // Each occurrence of "=> x * x;" in the source gets the new body.
      var changed = old.ReplaceSyntaxTree(old.SyntaxTrees[0], Parse(source.Replace("=> x * x;", $"=> {body};")));
      var module = ModuleMetadata.CreateFromFile(DebuggeeDll);
      // The baseline is built from the DLL on disk, with empty Edit and Continue debug information
      // for every method.
      var baseline = EmitBaseline.CreateInitialBaseline(old, module, _ => EditAndContinueMethodDebugInformation.Create([], []), _ => default, true);
      ISymbol Square(Compilation c) => c.GetTypeByMetadataName("Debuggee.Program")!.GetMembers("Square")[0];
      using MemoryStream metadata = new(), il = new();
      // One Update edit for Square is emitted. The PDB delta goes to a stream that is thrown away,
      // and UpdatedMethods must hold exactly Square's token.
      token = (uint) MetadataTokens.GetToken(changed.EmitDifference(baseline, [new(SemanticEditKind.Update, Square(old), Square(changed))], _ => false,
        metadata, il, new MemoryStream()).UpdatedMethods.Single());
      return new EnCDelta { ModuleId = module.GetModuleVersionId(), MetadataDelta = metadata.ToArray(), ILDelta = il.ToArray() };
    }

    private static ActiveStatement[] Statements(DebugSession d) => d.Session.GetActiveStatements(default).GetAwaiter().GetResult().ToArray();

    // Program.Square(5) run in the debuggee.
    private static int CallSquare(DebugSession debug, TargetEventArgs stop, uint token) => debug.Session.QueuedTasks.Invoke(() =>
    {
      var (session, frame) = (debug.Session, stop.Thread.CallStack.TopFrame);
      var (eval, options) = (frame.CreateEval(), session.Options.EvaluationOptions);
      eval.CreateValue(CorElementType.ELEMENT_TYPE_I4, null, out var x);
      // x's bytes are set from BitConverter, so the method receives 5.
      x.QI<ICorDebugGenericValue>().SetValue(BitConverter.GetBytes(5));
      var call = new CorFunctionCall(session, debug.Module().Module.GetFunctionFromToken(token), [], [x], stop.Thread, options, eval);
      // The result is read back as the bytes of an Int32.
      return BitConverter.ToInt32(session.RuntimeInvoke(frame, call, options).QI<ICorDebugGenericValue>().GetValue());
    });

    [Fact]
    public void J15_ActiveStatementsOfStoppedThreadLeafFirst()
    {
      using var debug = new DebugSession(o => o.EditAndContinueEnabled = true);
      debug.Launch();
      debug.RunTo("Debuggee.Program", "Square");
      // The body is unchanged: the delta is used here only for its module id and Square's token.
      var delta = SquareDelta("x * x", out var square);

      var statements = Statements(debug);
      // The leaf statement, first in the list, is in Square at version 1.
      Assert.Equal(new ActiveStatement(delta.ModuleId, (int) square, 1, 0, true), statements[0]);
      // The next statement is in the caller, in the same module, and is not a leaf.
      Assert.Equal((delta.ModuleId, false), (statements[1].ModuleId, statements[1].IsLeaf));
    }

    [Fact]
    public void ActiveStatementsErrors()
    {
      using (var off = new DebugSession())
        Assert.Throws<InvalidOperationException>(() => Statements(off));
      using var debug = new DebugSession(o => o.EditAndContinueEnabled = true);
      debug.Launch();
      debug.Pause();
      debug.Session.Continue();
      // While the process runs, the query is cancelled.
      Assert.Throws<OperationCanceledException>(() => Statements(debug));
      using var pause = new LifetimeDefinition();
      Assert.True(debug.Session.EnabledEncPauseMode(pause.Lifetime));
      // past the check; the runtime refuses a running process
      Assert.Equal(unchecked((int) 0x80131302), Assert.Throws<COMException>(() => Statements(debug)).HResult);
      pause.Terminate();
      // Once the pause lifetime ends, the query is cancelled again.
      Assert.Throws<OperationCanceledException>(() => Statements(debug));
    }

    [Fact]
    public void ApplyDeltaGivesMethodNewBodyAndVersion()
    {
      using var debug = new DebugSession(o => o.EditAndContinueEnabled = true);
      debug.Launch();
      var stop = debug.RunTo("Debuggee.Program", "Square");
      var delta = SquareDelta("x * x + 1", out var square);

      Assert.True(debug.Session.ApplyDelta(delta, out var message), message);
      // With the new body, Square(5) is 5 * 5 + 1 = 26.
      Assert.Equal(26, CallSquare(debug, stop, square));
      // Applying the delta raised Square's version from 1 to 2.
      Assert.Equal(2, Statements(debug)[0].MethodVersion);
      Assert.False(debug.Session.ApplyDelta(new EnCDelta { ModuleId = Guid.NewGuid() }, out message));
      // A random module id matches no loaded module, so the delta is refused with a message saying
      // it is not loaded.
      Assert.Contains("not loaded", message);
    }
  }
}
