/*
 * Runs an interpreted IL method body for the expression evaluator in a stopped ICorDebug frame.
 * ExecuteMethod first rejects frames without an IL frame. It then builds one CorInterpreterContext
 * per call from the frame, the options, CLR arithmetic, the execution data's extra assembly and
 * metadata loader, and this component's user objects and synthetic variables. The runtime type of
 * the execution data picks the interpreter stack frame, which the context runs with a new
 * static-members holder. A null result comes back as the void value, so callers always get an
 * ICorValue.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Lifetimes;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.SyntheticVariable;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.ArithmeticHandling;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackFrames;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.StaticMembersHolder;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.TypeSystem;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorILCodeExecutor : IILCodeExecutor<ICorValue>
  {
    private readonly IUserObjects<ICorValue> myUserObjects;
    private readonly SyntheticVariableManager<ICorValue> mySyntheticVariablesSupport;

    public CorILCodeExecutor(IUserObjects<ICorValue> userObjects, SyntheticVariableManager<ICorValue> corSyntheticVariablesSupport)
    {
      myUserObjects = userObjects;
      mySyntheticVariablesSupport = corSyntheticVariablesSupport;
    }
    
    public ICorValue ExecuteMethod(IStackFrame frame, ExecutionDataBase executionData, IEvaluationOptions options, Lifetime lf)
    {
      // CorILFrame() is null for frames that are not IL, and evaluation is refused before any
      // context is built.
      if (frame.CorILFrame() is null)
      {
        throw InterpreterErrors.InvalidStateError("Cannot evaluate inside non-IL frame");
      }

      // The value factory comes from the session's type universe, which must be a CorTypeUniverse;
      // any other type makes the cast throw InvalidCastException.
      var interpreterContext = new CorInterpreterContext(
        frame,
        options,
        ClrArithmetic.Instance,
        executionData.AdditionalAssemblyToLoad,
        executionData.MetadataLoader,
        myUserObjects,
        mySyntheticVariablesSupport,
        Logger.GetLogger<CorInterpreterContext>(),
        ((CorTypeUniverse) frame.DebuggerSession.TypeUniverse).ValueServices.ValueFactory);

      switch (executionData)
      {
        // Plain method execution runs the body in an interpreter frame tied to the real debugger
        // frame.
        case MethodExecutionData:
        {
          var interpreterFrame = new CorILInterpreterStackFrame(frame, interpreterContext, executionData.MethodBody,
            executionData.Method);
          var result = interpreterContext.Execute(interpreterFrame, StaticMembersHolder.Create(interpreterContext),
            lf);

          return result is not null
            ? SimpleCorValue.Create(result)
            : SimpleCorValue.Create(ICorDebugVoidValue.Instance);
        }

        case TypeExecutionData<ICorValue> typeExecutionData:
        {
          var thisObject = typeExecutionData.ThisObject.Value;
          var type = thisObject.Type();

          // When the receiver is a reference whose type is pointer-like, the object it points to
          // is used as this, not the reference itself.
          if (thisObject.QI<ICorDebugReferenceValue>() is { } referenceValue && CorMetadataUtil.IsPointerLike(type))
          {
            thisObject = referenceValue.Dereference();
          }

          var interpreterFrame =
            new TypeContextRealILInterpreterStackFrame<ICorDebugValue>(
              thisObject, executionData.Method, executionData.MethodBody, interpreterContext);
          
          var result = interpreterContext.Execute(interpreterFrame, StaticMembersHolder.Create(interpreterContext), lf);

          return result is not null
            ? SimpleCorValue.Create(result)
            : SimpleCorValue.Create(ICorDebugVoidValue.Instance);
        }

        // Any other kind of execution data is refused with the same error as a non-IL frame.
        default:
          throw InterpreterErrors.InvalidStateError("Cannot evaluate inside non-IL frame");
      }
    }
  }
}
