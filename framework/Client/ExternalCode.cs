using System;
using System.Reflection.Metadata;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Client
{
  // User code is the code of the assemblies that have symbols next to them; the rest of the frames are external.
  public abstract class ExternalCodeInfoProvider<TFrame, TType>
  {
    public abstract ExternalCodeInfo GetFrameInfo(TFrame frame);

    // An assembly that isn't loaded is unknown.
    public abstract ExternalCodeInfo GetExternalCodeInfoUsingAssembly(AssemblyNameInfo assemblyName);
  }

  // Calls into the debuggee's helper methods (e.g. to find a delegate's target) from a stopped frame.
  public abstract class DebuggingHelper<TValue>
  {
    protected DebuggingHelper(ILogger logger) => Logger = logger;

    protected ILogger Logger { get; }

    protected TResult MakeHelperCall<TResult>(IStackFrame frame, Func<IStackFrame, IValueFetchOptions, HelperCalls, TResult> call)
    {
      var options = ((IValueFetchOptions) frame.DebuggerSession.EvaluationOptions).AllowFullInvokes(true);
      return call(frame, options, new HelperCalls(this));
    }

    // Calls the debuggee's helper method of that name with the address.
    protected internal virtual TValue CallHelper(IStackFrame frame, IValueFetchOptions options, string method, long address) =>
      throw new NotSupportedException($"The debuggee has no debugging helper for {method}");

    public class HelperCalls(DebuggingHelper<TValue> owner)
    {
      public HelperCall GetDelegateMethodInfo(long address) => new(owner, "GetDelegateMethodInfo", address);
    }

    public record HelperCall(DebuggingHelper<TValue> Owner, string Method, long Address)
    {
      public TValue Call(IStackFrame frame, IValueFetchOptions options) => Owner.CallHelper(frame, options, Method, Address);
    }
  }

  // Runs an asynchronous evaluation (a call in the debuggee) and waits for it with a timeout.
  public abstract class AsyncOperationBase<TValue>
  {
    public virtual string Description => GetType().Name;
    public virtual DisabledMethod? Method => null;
    public abstract Utils.OperationResult<TValue> Invoke(int timeout);
  }

  // Runs one evaluation at a time on the caller's thread, listing it among the session's running evaluations meanwhile.
  public class AsyncOperationManager<TValue>
  {
    private readonly Action<DebuggerSession<TValue>.EvaluationInfo> myStarted;
    private readonly Action myFinished;
    private readonly Func<DisabledMethod, bool> myIsDisabled;

    public AsyncOperationManager(Action<DebuggerSession<TValue>.EvaluationInfo> started, Action finished, Func<DisabledMethod, bool> isDisabled)
    {
      myStarted = started;
      myFinished = finished;
      myIsDisabled = isDisabled;
    }

    // A method that crashed the debuggee during an earlier evaluation is not called again.
    public Utils.OperationResult<TValue> Invoke(AsyncOperationBase<TValue> operation, int timeout)
    {
      if (operation.Method is { } method && myIsDisabled(method))
        throw new Evaluation.EvaluatorException($"The evaluation of {operation.Description} is disabled: it crashed the process before");
      myStarted(new DebuggerSession<TValue>.EvaluationInfo(operation.Description, operation.Method));
      try
      {
        return operation.Invoke(timeout);
      }
      finally
      {
        myFinished();
      }
    }
  }
}
