/*
 * Contract for LLDB helper commands: an untyped Execute and IsApplicable, a typed Execute, a
 * main-thread flag, and SendRequest through a MemoryMapperManager.
 */
namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public interface ILLDBHelperCommand
  {
    bool RequiresMainThread { get; }
    bool IsApplicable(object arg);
    object Execute(object arg);
    void SendRequest(object arg, MemoryMapperManager manager);
  }

  public interface ILLDBHelperCommand<in TArg, TResult> : ILLDBHelperCommand
  {
    TResult Execute(TArg arg);
  }
}
