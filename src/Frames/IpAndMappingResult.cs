/*
 * Pairs an IL frame's instruction pointer with the mapping result GetIP reports for it;
 * Deconstruct lets callers write var (ip, mapping) = frame.GetIPAndMappingResult().
 */
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.Frames
{
  public readonly struct IpAndMappingResult
  {
    public uint IP { get; }
    public CorDebugMappingResult MappingResult { get; }

    public IpAndMappingResult(uint ip, CorDebugMappingResult mappingResult)
    {
      IP = ip;
      MappingResult = mappingResult;
    }

    public void Deconstruct(out uint ip, out CorDebugMappingResult mappingResult)
    {
      ip = IP;
      mappingResult = MappingResult;
    }
  }
}
