/*
 * Wraps one ICorDebug function evaluation as an async operation with a single result value. Each
 * subclass only says how to start its kind of eval: a new string, a new array, an object without a
 * constructor, a static constructor or a function call. The shared Invoke drives it: it subscribes
 * to the session's eval events, starts the eval, continues the target, pumps the session's queued
 * tasks until the eval completes, the process exits or the timeout passes, and then reads the
 * result. Session, thread, options and the ICorDebugEval object are fixed at construction.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Threading;
using Mono.Debugging.Utils;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public abstract class CorCall : AsyncOperationBase<ICorValue>
  {
    protected CorCall(CorDebuggerSession session, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
    {
      Session = session;
      Thread = thread;
      Options = options;
      Eval = eval;
    }

    public CorDebuggerSession Session { get; }
    public IThread Thread { get; }
    public IValueFetchOptions Options { get; }
    public ICorDebugEval Eval { get; }

    // Starts the evaluation on the target (an HRESULT, failed when the runtime refuses it); the result arrives with the
    // eval-complete callback.
    public abstract int StartEval();

    // Runs the target until the eval completes (or the process exits); the result is the thrown exception when the eval threw.
    public override OperationResult<ICorValue> Invoke(int timeout)
    {
      // Set by the eval event handlers. The exception handler sets both flags, so the pump stops
      // and the result is flagged as a thrown exception.
      var completed = false;
      var isException = false;
      // Subscribing before StartEval means a completion raised right after the start is still
      // seen. The subscription ends before GetResult.
      using (Session.AdviseEvalEvents((_, _) => completed = true, (_, _) => isException = completed = true))
      {
        // A failed start throws a COM exception before the target is continued.
        Marshal.ThrowExceptionForHR(StartEval());
        // The eval runs only while the debuggee runs, so the target is continued here.
        Session.ThreadsManager.ContinueWithTimeStamp();
        // Pumps only SendEvent tasks. The timeout is in milliseconds, so 5000 waits up to 5 s. A
        // false result means the time ran out.
        if (!Session.QueuedTasks.Pump(() => completed || Session.HasExited, TimeSpan.FromMilliseconds(timeout), QueuedDebuggerTaskType.SendEvent))
        {
          // The eval is aborted before reporting the timeout.
          Eval.Abort();
          throw new TimeoutException($"The evaluation has not completed in {timeout} ms");
        }
      }
      // Here the pump stopped because the process exited, not because the eval finished.
      if (!completed)
        throw new InvalidOperationException($"The process has exited during the evaluation of {Description}");
      // The value is either the return value or the thrown exception, told apart by isException.
      Eval.GetResult(out var result);
      return new OperationResult<ICorValue>(SimpleCorValue.Create(result), isException);
    }
  }

  public class CorNewStringCall : CorCall
  {
    private readonly string myValue;

    public CorNewStringCall(CorDebuggerSession session, string value, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval) => myValue = value;

    public override int StartEval() => Eval.NewString(myValue);
  }

  public class CorNewArrayCall : CorCall
  {
    private readonly CorElementType myElementType;
    private readonly ICorDebugClass myElementClass;
    private readonly int mySize;

    public CorNewArrayCall(CorDebuggerSession session, CorElementType elementType, ICorDebugClass elementClass, int size, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval)
    {
      myElementType = elementType;
      myElementClass = elementClass;
      mySize = size;
    }

    /// <summary>
    /// Rank 1 with mySize elements and lower bound 0; for example, a size of 3 passes dimensions
    /// {3} and lower bounds {0}.
    /// </summary>
    public override int StartEval() => Eval.NewArray(myElementType, myElementClass, 1, new[] { (uint) mySize }, new[] { 0u });
  }

  public class CorNewParametrizedArrayCall : CorCall
  {
    private readonly ICorDebugType myElementType;
    private readonly int mySize;

    public CorNewParametrizedArrayCall(CorDebuggerSession session, ICorDebugType elementType, int size, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval)
    {
      myElementType = elementType;
      mySize = size;
    }

    public override int StartEval() =>
      Eval.QI<ICorDebugEval2>().NewParameterizedArray(myElementType, 1, new[] { (uint) mySize }, new[] { 0u });
  }

  public class CorNewObjectNoConstructorCall : CorCall
  {
    private readonly ICorDebugClass myClass;
    private readonly ICorDebugType[] myTypeArguments;

    public CorNewObjectNoConstructorCall(CorDebuggerSession session, ICorDebugClass corClass, ICorDebugType[] typeArguments, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval)
    {
      myClass = corClass;
      myTypeArguments = typeArguments;
    }

    public override int StartEval() =>
      Eval.QI<ICorDebugEval2>().NewParameterizedObjectNoConstructor(myClass, (uint) myTypeArguments.Length, myTypeArguments);
  }

  public class CorStaticConstructorCall : CorCall
  {
    private readonly ICorDebugFunction myFunction;
    private readonly ICorDebugType[] myTypeArguments;

    public CorStaticConstructorCall(CorDebuggerSession session, ICorDebugFunction function, ICorDebugType[] typeArguments, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval)
    {
      myFunction = function;
      myTypeArguments = typeArguments;
    }

    public override int StartEval() =>
      Eval.QI<ICorDebugEval2>().CallParameterizedFunction(myFunction, (uint) myTypeArguments.Length, myTypeArguments, 0, new ICorDebugValue[0]);
  }

  /// <summary>
  /// Also an IInterpretableCall, so the same call can run in the IL interpreter instead of as an
  /// eval in the target.
  /// </summary>
  public class CorFunctionCall(CorDebuggerSession session, ICorDebugFunction function, ICorDebugType[] typeArguments, ICorDebugValue[] arguments,
    IThread thread, IValueFetchOptions options, ICorDebugEval eval) : CorCall(session, thread, options, eval), IInterpretableCall
  {
    /// <summary>
    /// Gives DeclaringType.Method from metadata, or the method token in hex when the metadata is
    /// missing; for example, token 0x06000012 prints as 0x06000012.
    /// </summary>
    public override string Description =>
      function.GetMethodInfo(Session)?.Method is { } method ? $"{method.DeclaringType.FullyQualifiedName}.{method.Name}" : $"0x{function.GetToken():X8}";

    /// <summary>
    /// The method is identified by its module name and token.
    /// </summary>
    public override DisabledMethod? Method => new DisabledMethod(function.GetModule().GetName(), function.GetToken());

    public override int StartEval() =>
      Eval.QI<ICorDebugEval2>().CallParameterizedFunction(function, (uint) typeArguments.Length, typeArguments, (uint) arguments.Length, arguments);

    public ICorDebugValue Interpret(IStackFrame frame, IValueFetchOptions options, bool mayChangeState) =>
      new CorILInterpreter(Session, frame, mayChangeState).Run(function, arguments);
  }
}
