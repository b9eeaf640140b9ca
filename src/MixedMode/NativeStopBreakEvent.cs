/*
 * A BreakEvent subtype with no members; only its type sets it apart.
 */
using Mono.Debugging.Client;

namespace Mono.Debugging.Win32.MixedMode;

public class NativeStopBreakEvent : BreakEvent
{
}
