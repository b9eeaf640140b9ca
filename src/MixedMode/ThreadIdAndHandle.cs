/*
 * Pairs a thread id with its native handle, compared by value.
 */
using System;

namespace Mono.Debugging.Win32.MixedMode;

public readonly record struct ThreadIdAndHandle(long Id, nuint Handle);
