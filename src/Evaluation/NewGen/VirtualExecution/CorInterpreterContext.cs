using System;
using System.Linq;
using Mono.Debugging.Win32.CallStacks;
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

    // The method runs over the type context's object, else over the paused frame's arguments.
    public ICorDebugValue Execute(ILInterpreterStackFrame<ICorDebugValue> frame,
      Mono.Debugging.Evaluation.NewGen.VirtualExecution.StaticMembersHolder.StaticMembersHolder staticMembers, Lifetime lifetime)
    {
      var ilFrame = myFrame.CorILFrame();
      var method = frame.MetadataMethod;
      var arguments = frame is TypeContextRealILInterpreterStackFrame<ICorDebugValue> typed ? new[] { typed.ThisObject }
        : Enumerable.Range(0, method.Parameters.Length + (method.IsStatic ? 0 : 1)).Select(i => ilFrame.GetArgument(i).Value);
      return new CorILInterpreter((CorDebuggerSession) myFrame.DebuggerSession, myFrame, true)
        .Run(ilFrame.GetFunction().GetModule(), method, frame.MethodBody, arguments);
    }
  }
}
