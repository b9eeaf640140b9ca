// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): function evaluation on a thread — new
// strings, arrays and objects on the modelled heap, and function calls whose result the driver's code computes.
using System;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public sealed class StandInEval : ComObject, ICorDebugEval, ICorDebugEval2
  {
    private const int CORDBG_E_FUNC_EVAL_NOT_COMPLETE = unchecked((int) 0x80131319);
    private readonly StandInThread myThread;
    private ICorDebugValue myResult;
    private bool myStarted, myComplete, myAborted;

    internal StandInEval(StandInThread thread) { myThread = thread; }

    private StandInHeap Heap => myThread.Process.Heap;

    // The eval runs when the process continues; it ends with EvalComplete, or EvalException when the code threw.
    private int Start(Func<ICorDebugValue> run)
    {
      if (myStarted && !myComplete) return StandInRuntime.E_FAIL;
      if (myThread.Process.EvalRefusal != 0) return myThread.Process.EvalRefusal;
      myStarted = true;
      myComplete = myAborted = false;
      myResult = null;
      var process = myThread.Process;
      process.Post(() =>
      {
        var failed = false;
        if (!myAborted)
          try { myResult = run(); }
          catch (StandInException e)
          {
            myResult = e.ExceptionObject;
            failed = true;
          }
        if (failed)
        {
          // the exception leaves the evaluated code: first chance, then caught at the eval's boundary, then the eval ends
          var previous = myThread.CurrentException;
          myThread.CurrentException = myResult;
          foreach (var type in new[] { CorDebugExceptionCallbackType.DEBUG_EXCEPTION_FIRST_CHANCE, CorDebugExceptionCallbackType.DEBUG_EXCEPTION_CATCH_HANDLER_FOUND })
            process.Post(() => cb => cb.OnException2(process.AppDomain, myThread, myThread.Top, (int) (myThread.Top?.Offset ?? 0), type, 0));
          process.Post(() =>
          {
            myThread.CurrentException = previous;
            myComplete = true;
            return cb => cb.OnEvalException(process.AppDomain, myThread, this);
          });
          return null;
        }
        myComplete = true;
        return cb => cb.OnEvalComplete(process.AppDomain, myThread, this);
      });
      return 0;
    }

    public int NewString(string value) => Start(() => Heap.Reference(Heap.NewString(value)));

    public int NewArray(CorElementType elementType, ICorDebugClass elementClass, uint rank, uint[] dims, uint[] lowBounds) =>
      NewParameterizedArray(elementClass is StandInClass cls ? cls.Type : new StandInType(elementType), rank, dims, lowBounds);

    public int NewParameterizedArray(ICorDebugType elementType, uint rank, uint[] dims, uint[] lowBounds) =>
      Start(() => Heap.Reference(Heap.NewArray((StandInType) elementType, dims.Take((int) rank).ToArray())));

    public int NewParameterizedObjectNoConstructor(ICorDebugClass cls, uint typeArgCount, ICorDebugType[] typeArgs) =>
      Start(() => Heap.Reference(cls is StandInClass { IsValueType: true } valueClass
        ? Heap.Box((StandInGenericValue) Heap.Default(valueClass.Type))
        : Heap.NewObject((StandInClass) cls, typeArgs?.Take((int) typeArgCount).Cast<StandInType>().ToArray())));

    public int CallParameterizedFunction(ICorDebugFunction function, uint typeArgCount, ICorDebugType[] typeArgs, uint argCount,
      ICorDebugValue[] args)
    {
      var call = myThread.Process.CallFunction;
      var types = typeArgs?.Take((int) typeArgCount).ToArray() ?? Array.Empty<ICorDebugType>();
      var values = args?.Take((int) argCount).ToArray() ?? Array.Empty<ICorDebugValue>();
      return Start(() =>
      {
        if (call == null)
          throw new StandInException(Heap.Reference(Heap.NewObject(myThread.Process.ResolveClass("System.MissingMethodException"), null)));
        return call((StandInFunction) function, types, values) ?? ICorDebugVoidValue.Instance;
      });
    }

    public int Abort() { myAborted = true; return 0; }

    public int GetResult(out ICorDebugValue result)
    {
      result = myComplete ? myResult : null;
      return myComplete ? 0 : CORDBG_E_FUNC_EVAL_NOT_COMPLETE;
    }

    public int CreateValue(CorElementType elementType, ICorDebugClass elementClass, out ICorDebugValue value)
    {
      var type = elementClass is StandInClass cls ? cls.Type : new StandInType(elementType);
      value = Heap.Default(type);
      return 0;
    }
  }
}
