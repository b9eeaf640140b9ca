/*
 * Compiles three small methods in memory with Roslyn and runs them through the IL executor against
 * a stopped debuggee. At Counter.Add, it checks the frame's compilation info and runs a method
 * over the frame's arguments. At ComputeAsync's MoveNext, it runs one method over the counter
 * object from Main. It then builds an async frame for ComputeAsync and runs one method with its
 * state machine as `this`. Each result is read back as a 32-bit integer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using Autofac;
using Debugger.Common;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.Evaluation.NewGen.Compilation;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Mono.Debugging.Win32.Frames;
using Xunit;

namespace Tests
{
  public class J28_CompiledEvaluationTests
  {
    // A compiler's code for expressions in Counter.Add, on a counter (its field read through a member reference) and in
    // ComputeAsync, whose state machine C# can't name (Machine stands in). Beside the tests, it finds Debuggee.dll.
    private static IMetadataTypeInfo Compile()
    {
      // The references are the locations of assemblies loaded into this process, so Debuggee must
      // be loadable beside the tests.
      var references = new[] { "System.Private.CoreLib", "System.Runtime", "Debuggee" }
        .Select(name => MetadataReference.CreateFromFile(System.Reflection.Assembly.Load(name).Location));
      using var image = new MemoryStream();
      CSharpCompilation.Create("Eval", [CSharpSyntaxTree.ParseText("""
        public class Machine { public int x; }
        public static class Eval
        {
          public static int InAdd(Debuggee.Counter c, int value) => value * 2 + c.Count;
          public static int OnCounter(Debuggee.Counter c) => c.Name != null ? c.Count * 3 : 0;
          public static int InComputeAsync(Machine m) => m.x + 1;
        }
        """)], references, new(OutputKind.DynamicallyLinkedLibrary)).Emit(image);
      // The image is wrapped in memory under a path beside the tests named Eval.dll; nothing is
      // written there.
      return new MetadataAssembly(new MemoryStream(image.ToArray()), Path.Combine(AppContext.BaseDirectory, "Eval.dll")).GetTypeInfoFromQualifiedName("Eval");
    }

    [Fact]
    public void J28_CompiledMethodRunsOverFrameArgumentsObjectAndAsyncStateMachine()
    {
      using var debug = new DebugSession();
      var session = debug.Session;
      T Get<T>() => session.Components.Resolve<T>();
      var (executor, provider, options) = (Get<CorILCodeExecutor>(), Get<CorCompilationInfoProvider>(), session.EvaluationOptions);
      var eval = Compile().GetMethods().ToDictionary(m => m.Name);
      int Run(IStackFrame frame, string name, ICorValue on = null)
      {
        var (m, body) = (eval[name], eval[name].GetMethodBody());
        // With no object, the method runs over the frame's arguments; with one, it runs as a
        // member on that value.
        var data = on == null ? new MethodExecutionData(m, body, null, null) : (ExecutionDataBase) new TypeExecutionData<ICorValue>(on, m, body, null, null);
        // The result value's raw bytes are read as an Int32.
        return BitConverter.ToInt32(executor.ExecuteMethod(frame, data, options, Lifetime.Eternal).Value.QIStrong<ICorDebugGenericValue>().GetValue());
      }
      debug.Launch();
      var stop = debug.RunTo("Debuggee.Counter", "Add");
      var program = (MetadataAssembly) debug.Module().Metadata.MetadataAssembly;
      IMetadataMethod Method(string type, string name) => program.GetTypeInfoFromQualifiedName(type).GetMethods().Single(m => m.Name == name);
      session.QueuedTasks.Invoke(() =>
      {
        // The stop is at the method's entry, hence IL offset 0; the local signature token is taken
        // from the method body in the PE image.
        var (add, method) = (debug.Frames(stop)[0], Method("Debuggee.Counter", "Add"));
        var info = provider.GetFrameInfo(add, options);
        var body = program.PEReader.GetMethodBody(program.Reader.GetMethodDefinition((MethodDefinitionHandle) method.Token.Handle).RelativeVirtualAddress);
        Assert.Equal((debug.Module().Metadata, method.Token.Value, 0, MetadataTokens.GetToken(body.LocalSignature), true),
          (info.ModuleMetadata, (uint) info.MethodToken, info.ILOffset, info.LocalSignatureToken, info.SymbolMethod != null));
        // value 9, count 0
        Assert.Equal(18, Run(add, "InAdd"));
      });

      stop = debug.RunTo("Debuggee.Program+<ComputeAsync>d__2", "MoveNext");
      session.QueuedTasks.Invoke(() =>
      {
        var frames = debug.Frames(stop);
        var main = frames.First(f => debug.Location(f).Method == "Program.Main");
        // OnCounter gives Count * 3 when Name isn't null, so 27 means Count is 9 by this stop.
        Assert.Equal(27, Run(main, "OnCounter", Get<CorNRefactoryExpressionEvaluator>().Evaluate(main, "counter", options)));

        // ComputeAsync's frame as its async frame: `this` is the state machine (x = 16).
        var (moveNext, kickoff) = (frames[0], frames[main.Index - 1]);
        // The async frame takes the kickoff frame's place in the stack, but uses MoveNext's state
        // machine and frame properties.
        var async = new AsyncStackFrame<ICorFrame>(session, kickoff.CallStack, kickoff.Index, kickoff.Frame, kickoff.GetAppDomainId(),
          _ => kickoff.ToInternal().PhysicalAdapter, AsyncFrameEx.RetrieveStateMachine(moveNext, options, session.Logger),
          Get<CorStackFramePropertiesProvider>().GetFrameProperties(moveNext, new(SymbolsSourceType.Native)));
        var info = provider.GetFrameInfo(async, options);
        // The frame info names MoveNext, not the kickoff method, at IL offset 0.
        Assert.Equal((Method("Debuggee.Program+<ComputeAsync>d__2", "MoveNext").Token.Value, 0), ((uint) info.MethodToken, info.ILOffset));
        // InComputeAsync returns x + 1, so 17.
        Assert.Equal(17, Run(async, "InComputeAsync"));
      });
    }
  }
}
