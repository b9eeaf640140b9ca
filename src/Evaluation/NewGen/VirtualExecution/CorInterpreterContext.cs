/*
 * Connects the generic IL interpreter to the CorDebug backend: real debuggee values are wrapped
 * with their metadata type, and Execute gathers a method's arguments and runs it with
 * CorILInterpreter over the paused frame's module, with field stores allowed.
 */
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
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackValueOrigins;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  public class CorInterpreterContext : IInterpreterContext<ICorDebugValue>
  {
    /// <summary>
    /// The paused frame: its IL frame supplies arguments, and its session and module back the
    /// interpreter.
    /// </summary>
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

    /// <summary>
    /// The options passed in must also implement IValueFetchOptions, or reading this throws
    /// InvalidCastException.
    /// </summary>
    public IValueFetchOptions Options => (IValueFetchOptions) myOptions;

    public IInterpreterValue WrapRealValue(ICorDebugValue value, IMetadataType type) => new CorInterpreterValue(value, type);

    // The method runs over the values its frame gives (the type context's object, an async frame's state machine), else
    // over the paused frame's arguments.
    public ICorDebugValue Execute(ILInterpreterStackFrame<ICorDebugValue> frame,
      Mono.Debugging.Evaluation.NewGen.VirtualExecution.StaticMembersHolder.StaticMembersHolder staticMembers, Lifetime lifetime)
    {
      var ilFrame = myFrame.CorILFrame();
      var method = frame.MetadataMethod;
      // Argument slots count the parameters plus one for this on instance methods. A slot holding
      // a real value from the interpreter frame is used as it stands; any other origin reads the
      // paused IL frame's argument at the origin's index.
      var arguments = Enumerable.Range(0, method.Parameters.Length + (method.IsStatic ? 0 : 1)).Select(i => frame.GetArgStackValue(i) switch
      {
        RealArgStackValueOrigin { Value: CorInterpreterValue real } => real.Value,
        var origin => ilFrame.GetArgument(origin.Index).Value,
      });
      // Passing true lets interpreted stfld write to the debuggee; calls are interpreted only into
      // the assembly of the paused frame's module.
      return new CorILInterpreter((CorDebuggerSession) myFrame.DebuggerSession, myFrame, true)
        .Run(ilFrame.GetFunction().GetModule(), method, frame.MethodBody, arguments);
    }
  }

  /// <summary>
  /// Equality compares both the value and its type, as for any record.
  /// </summary>
  public sealed record CorInterpreterValue(ICorDebugValue Value, IMetadataType Type) : IInterpreterValue;
}
