/*
 * Attaches the current instruction address to a stack frame; the address is set once, at
 * construction.
 */
using Mono.Debugging.Backend.CallStacks;

namespace Mono.Debugging.Win32.CallStacks
{
  public class CorMixedModeStackFrameExtension : IStackFrameExtension
  {
    public CorMixedModeStackFrameExtension(ulong currentInstruction) => CurrentInstruction = currentInstruction;

    public ulong CurrentInstruction { get; }
  }
}
