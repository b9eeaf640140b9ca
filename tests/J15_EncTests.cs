using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Threading;
using CorDebug.StandIn;
using Debugger.Common.EnC;
using JetBrains.Lifetimes;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Xunit;

namespace Tests
{
  public class J15_EncTests
  {
    private static (DebugSession, StandInProcess) Stopped(bool enc = true)
    {
      var debug = new DebugSession(o => o.EditAndContinueEnabled = enc);
      var process = StandInRuntime.Find(debug.Launch().Id);
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      debug.Session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      return (debug, process);
    }

    private static Guid DebuggeeMvid()
    {
      using var pe = new PEReader(System.IO.File.OpenRead(DebugSession.DebuggeeDll));
      var md = pe.GetMetadataReader();
      return md.GetGuid(md.GetModuleDefinition().Mvid);
    }

    [Fact]
    public void J15_ActiveStatementsOfStoppedThreadLeafFirst()
    {
      var (debug, process) = Stopped();
      using var _ = debug;
      var square = process.MainThread.Push("Debuggee.Program", "Square");

      var statements = debug.Session.GetActiveStatements(CancellationToken.None).Result.ToList();
      Assert.Equal(2, statements.Count);
      Assert.Equal((square.Function.Token, (int) square.Offset, true), (statements[0].MethodToken, statements[0].ILOffset, statements[0].IsLeaf));
      Assert.Equal((process.MainModule.EntryPoint.Token, false), (statements[1].MethodToken, statements[1].IsLeaf));
      Assert.All(statements, s => Assert.Equal((DebuggeeMvid(), 1), (s.ModuleId, s.MethodVersion)));
    }

    [Fact]
    public void ActiveStatementsErrors()
    {
      var (off, _) = Stopped(enc: false);
      using (off) Assert.Throws<InvalidOperationException>(() => off.Session.GetActiveStatements(CancellationToken.None).GetAwaiter().GetResult());

      var (debug, process) = Stopped();
      using var _ = debug;
      debug.Session.Continue();
      Assert.True(process.WaitIdle(DebugSession.Timeout));
      Assert.Throws<OperationCanceledException>(() => debug.Session.GetActiveStatements(CancellationToken.None).GetAwaiter().GetResult());
      using var pause = new LifetimeDefinition();
      Assert.True(debug.Session.EnabledEncPauseMode(pause.Lifetime));
      Assert.Single(debug.Session.GetActiveStatements(CancellationToken.None).Result);
      debug.Session.Options.DebugKind = DebugKind.VMLessSymbols;
      Assert.Throws<InvalidOperationException>(() => debug.Session.GetActiveStatements(CancellationToken.None).GetAwaiter().GetResult());
      pause.Terminate();
      debug.Session.Options.DebugKind = DebugKind.Native;
      Assert.Throws<OperationCanceledException>(() => debug.Session.GetActiveStatements(CancellationToken.None).GetAwaiter().GetResult());
    }

    // A delta (metadata with the EnC log and map, IL) that gives the method of the row a new body: return 42.
    private static EnCDelta ReturnFortyTwoDelta(Guid mvid, int row, out byte[] code)
    {
      var md = new MetadataBuilder();
      md.AddModule(1, md.GetOrAddString("Debuggee.dll"), md.GetOrAddGuid(mvid), md.GetOrAddGuid(Guid.NewGuid()), default);
      var il = new BlobBuilder();
      il.WriteInt32(0);
      var body = new InstructionEncoder(new BlobBuilder());
      body.LoadConstantI4(42);
      body.OpCode(ILOpCode.Ret);
      code = body.CodeBuilder.ToArray();
      var offset = new MethodBodyStreamEncoder(il).AddMethodBody(body);
      md.AddMethodDefinition(MethodAttributes.Public | MethodAttributes.Static, MethodImplAttributes.IL, md.GetOrAddString("Square"),
        md.GetOrAddBlob(new byte[] { 0, 1, 8, 8 }), offset, MetadataTokens.ParameterHandle(1));
      md.AddEncLogEntry(MetadataTokens.MethodDefinitionHandle(row), EditAndContinueOperation.Default);
      md.AddEncMapEntry(MetadataTokens.MethodDefinitionHandle(row));
      var metadata = new BlobBuilder();
      new MetadataRootBuilder(md).Serialize(metadata, 0, 0);
      return new EnCDelta { ModuleId = mvid, MetadataDelta = metadata.ToArray(), ILDelta = il.ToArray() };
    }

    [Fact]
    public void ApplyDeltaGivesMethodNewBodyAndVersion()
    {
      var (debug, process) = Stopped();
      using var _ = debug;
      var square = process.MainThread.Push("Debuggee.Program", "Square").Function;

      Assert.True(debug.Session.ApplyDelta(ReturnFortyTwoDelta(DebuggeeMvid(), square.Token & 0xffffff, out var code), out var message), message);
      Assert.Equal(code, square.IL);
      Assert.Equal(2, debug.Session.GetActiveStatements(CancellationToken.None).Result.First().MethodVersion);
      Assert.False(debug.Session.ApplyDelta(ReturnFortyTwoDelta(Guid.NewGuid(), 1, out code), out message));
      Assert.Contains("not loaded", message);
    }
  }
}
