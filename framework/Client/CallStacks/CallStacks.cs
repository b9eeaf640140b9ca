using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Client.CallStacks
{
  public interface ICallStack
  {
    IThread Thread { get; }
    IStackFrame TopFrame { get; }
  }

  public interface IStackFrame
  {
    IDebuggerSessionInternal DebuggerSession { get; }
    ICallStack CallStack { get; }
    int Index { get; }
    IStackFrame CallerFrame { get; }
    ulong GetAppDomainId(); // ulong: the back end passes it where ulong app domain ids are expected
  }

  // Hides frames that are plumbing rather than user code from stepping and call stacks.
  public interface IFrameFilter
  {
    bool SkipFrame(IStackFrame frame);
  }

  public static class StackFrameMetadataEx
  {
    public static IMetadataMethodLite GetMetadataMethodLite(this IStackFrame frame) => (frame as IStackFrameInternal)?.PhysicalAdapter?.Method;
  }
}
