/*
 * Formats a native DEBUG_EVENT as log text: exception events show address, code and first-chance
 * flag, other events the enum name of their code.
 */
using System;

using JetBrains.Interop.WinApi;
using JetBrains.Util;

using Constants = JetBrains.Interop.WinApi.Constants;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands;

public static class DebugEventUtil
{
	public static string Present(DEBUG_EVENT @event)
	{
		if (@event.dwDebugEventCode == (uint)Constants.DebugEventCode.EXCEPTION_DEBUG_EVENT)
			return $"EXCEPTION_DEBUG_EVENT: {PresentException(@event)}";
		// Enum.GetName returns null for a code that is not in the enum.
		return Enum.GetName(typeof(Constants.DebugEventCode), @event.dwDebugEventCode);
	}

	public static unsafe string PresentException(DEBUG_EVENT @event)
	{
		uint exceptionCode = @event.u.Exception.ExceptionRecord.ExceptionCode;
		ulong exceptionAddress = (ulong)@event.u.Exception.ExceptionRecord.ExceptionAddress;

		// x8 pads to at least eight hex digits, so address 0x401000 prints as 0x00401000; wider
		// 64-bit addresses print in full.
		return
			$"ExceptionAddress: 0x{exceptionAddress:x8}, ExceptionCode: 0x{exceptionCode:x8}, IsFirstChance: {@event.u.Exception.dwFirstChance.ToBool()}";
	}
}
