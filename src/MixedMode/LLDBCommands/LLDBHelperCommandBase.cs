/*
 * Adapts a typed command to the untyped LLDB helper interface, so a dispatcher can test an
 * argument with IsApplicable before calling Execute with it.
 */
using System;
using JetBrains.Util;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public abstract class LLDBHelperCommandBase<TArg, TResult> : ILLDBHelperCommand<TArg, TResult>
  {
    /// <summary>
    ///   Call this method only if you are sure that argument are supported
    /// </summary>
    public abstract TResult Execute(TArg arg);

    /// <summary>
    /// The cast throws InvalidCastException for any argument IsApplicable would reject.
    /// </summary>
    public object Execute(object arg)
    {
      return Execute((TArg) arg);
    }

    public bool IsApplicable(object arg)
    {
      return arg is TArg;
    }

    public virtual void SendRequest(object arg, MemoryMapperManager manager)
    {
      if (!(arg is TResult result))
        throw new InvalidOperationException();

      manager.SetAnswerContext(result);
    }

    public virtual bool RequiresMainThread => true;
  }
}
