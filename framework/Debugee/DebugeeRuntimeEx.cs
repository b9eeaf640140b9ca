/*
 * Unknown until the runtime version is known; True only on CoreCLR at or above the given major
 * version.
 */
using JetBrains.Util.DataStructures;

namespace Mono.Debugging.Debugee
{
  public static class DebugeeRuntimeEx
  {
    public static TriState IsDotNetCoreAtLeast(this DebugeeRuntime runtime, int major) =>
      runtime?.Version == null ? TriState.Unknown : runtime.IsCoreClr && runtime.Version.Major >= major ? TriState.True : TriState.False;
  }
}
