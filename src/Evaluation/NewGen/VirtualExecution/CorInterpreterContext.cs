using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Backend.SyntheticVariable;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.ArithmeticHandling;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackFrames;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  public class CorInterpreterContext : IInterpreterContext<ICorDebugValue>
  {
    private readonly IStackFrame myFrame;
    private readonly IEvaluationOptions myOptions;
    private readonly ClrArithmetic myArithmetic;
    private readonly byte[] myAdditionalAssembly;
    private readonly object myMetadataLoader;
    private readonly IUserObjects<ICorValue> myUserObjects;
    private readonly SyntheticVariableManager<ICorValue> mySyntheticVariables;
    private readonly ILogger myLogger;
    private readonly IValueFactory<ICorValue> myValueFactory;

    public CorInterpreterContext(IStackFrame frame, IEvaluationOptions options, ClrArithmetic arithmetic,
      byte[] additionalAssembly, object metadataLoader, IUserObjects<ICorValue> userObjects,
      SyntheticVariableManager<ICorValue> syntheticVariables, ILogger logger, IValueFactory<ICorValue> valueFactory)
    {
      myFrame = frame;
      myOptions = options;
      myArithmetic = arithmetic;
      myAdditionalAssembly = additionalAssembly;
      myMetadataLoader = metadataLoader;
      myUserObjects = userObjects;
      mySyntheticVariables = syntheticVariables;
      myLogger = logger;
      myValueFactory = valueFactory;
    }

    public IValueFetchOptions Options => (IValueFetchOptions) myOptions;

    public IInterpreterValue WrapRealValue(ICorDebugValue value, IMetadataType type) => throw new NotImplementedException();

    public ICorDebugValue Execute(ILInterpreterStackFrame<ICorDebugValue> frame,
      Mono.Debugging.Evaluation.NewGen.VirtualExecution.StaticMembersHolder.StaticMembersHolder staticMembers, Lifetime lifetime) =>
      throw new NotImplementedException();
  }
}
