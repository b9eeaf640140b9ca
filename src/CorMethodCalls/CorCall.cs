using System;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Threading;
using Mono.Debugging.Utils;
using Mono.Debugging.Client.Values.Render;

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

    // Starts the evaluation on the target; the result arrives with the eval-complete callback.
    public abstract void StartEval();

    // Runs the target until the eval completes; the result is the thrown exception when the eval threw.
    public override OperationResult<ICorValue> Invoke(int timeout)
    {
      var completed = false;
      var isException = false;
      using (Session.AdviseEvalEvents((_, _) => completed = true, (_, _) => isException = completed = true))
      {
        StartEval();
        Session.ThreadsManager.ContinueWithTimeStamp();
        if (!Session.QueuedTasks.Pump(() => completed, TimeSpan.FromMilliseconds(timeout), QueuedDebuggerTaskType.SendEvent))
        {
          Eval.Abort();
          throw new TimeoutException($"The evaluation has not completed in {timeout} ms");
        }
      }
      Eval.GetResult(out var result);
      return new OperationResult<ICorValue>(SimpleCorValue.Create(result), isException);
    }
  }

  public class CorNewStringCall : CorCall
  {
    private readonly string myValue;

    public CorNewStringCall(CorDebuggerSession session, string value, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(session, thread, options, eval) => myValue = value;

    public override void StartEval() => Eval.NewString(myValue);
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

    public override void StartEval() => Eval.NewArray(myElementType, myElementClass, 1, new[] { (uint) mySize }, new[] { 0u });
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

    public override void StartEval() =>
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

    public override void StartEval() =>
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

    public override void StartEval() =>
      Eval.QI<ICorDebugEval2>().CallParameterizedFunction(myFunction, (uint) myTypeArguments.Length, myTypeArguments, 0, new ICorDebugValue[0]);
  }
}
