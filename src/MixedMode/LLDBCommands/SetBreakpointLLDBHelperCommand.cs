using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations.Constants;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.UI.Interop;
using JetBrains.Util;
using HResults = JetBrains.Interop.WinApi.HResults;

namespace Mono.Debugging.Win32.MixedMode.LLDBCommands
{
  public class SetBreakpointLLDBHelperCommand : LLDBHelperCommandBase<DotnetDebuggerRequest.SetBreakpoint, bool>
  {
    private CorDebuggerSession mySession;
    private ILogger myLogger;

    // Contains breakpoints with restored memory protection constants.
    private readonly Dictionary<ulong, MemoryProtectionConstants> myBreakpointsForEval;

    public SetBreakpointLLDBHelperCommand(CorDebuggerSession session, ILogger logger)
    {
      mySession = session;
      myLogger = logger;
      myBreakpointsForEval = new Dictionary<ulong, MemoryProtectionConstants>();
    }

    /// <summary>
    /// Call this method only if you are sure that argument are supported
    /// </summary>
    public override bool Execute(DotnetDebuggerRequest.SetBreakpoint arg)
    {
      // Try set or clear breakpoint.

      if (TrySetBreakpoint(arg, out var isAlreadySet))
      {
        // Only a successful clear restores the saved protection; the entry is removed so it is
        // restored at most once.
        if (!arg.Set && myBreakpointsForEval.Remove(arg.Address, out var memoryProtection))
        {
          // There was memory protection change.
          // Change it back, because it is not necessary any more.
          ChangeMemoryProtection(arg.Address, memoryProtection);
        }

        return true;
      }

      if (isAlreadySet)
      {
        // Already set. Nothing to do here.
        return true;
      }

      // Try change memory protection if it prevents setting breakpoint.
      // It is possible case if there were some patching.

      bool isNativeEvaluationActive = CorMixedModeUtils.AsCor(mySession.MixedModeHost).IsActiveNativeEvaluation;

      // Protection is widened only during native evaluation, and an unknown protection (null from
      // VirtualQueryEx) counts as not restricting.
      if (isNativeEvaluationActive && MemoryProtectionRestrictsWriting(arg.Address).GetValueOrDefault())
      {
        // This change of operation memory protection is required to preset a possible memory error.

        var memoryProtection = ChangeMemoryProtection(arg.Address, MemoryProtectionConstants.PAGE_EXECUTE_READWRITE);

        if (memoryProtection.HasValue)
        {
          // On a failed retry the original protection is put back so a failed request leaves the
          // page unchanged.
          if (!TrySetBreakpoint(arg, out _))
          {
            // Something went wrong. Return memory protection to the original state.
            ChangeMemoryProtection(arg.Address, memoryProtection.Value);
            return false;
          }

          // Add throws if the address is already present, so a second widened set on the same
          // address without a clear in between raises an exception.
          myBreakpointsForEval.Add(arg.Address, memoryProtection.Value);
          return true;
        }
      }

      return false;
    }

    private bool TrySetBreakpoint(DotnetDebuggerRequest.SetBreakpoint arg, out bool alreadySet)
    {
      alreadySet = false;

      var process2 = mySession.CorProcess.QueryInterface<ICorDebugProcess2>();

      if (arg.Set)
      {
        // The runtime places the patch itself; the one-byte buffer only receives the byte it
        // replaced, which is not used.
        var buffer = new byte[1];

        var hresult = (HResults) process2.SetUnmanagedBreakpoint(arg.Address, 1, buffer, out _);

        if (hresult == HResults.CORDBG_E_NATIVE_PATCH_ALREADY_AT_ADDR)
        {
          alreadySet = true;
          return false;
        }
        hresult.Assert("SetUnmanagedBreakpoint");

        // Reading the byte back confirms the write really landed; 0xCC is the x86 INT 3 opcode.
        var checkWrittenValue = ICorDebugProcessEx.ReadMemory(mySession.CorProcess, arg.Address, 1);

        if (checkWrittenValue[0] == 0xCC)
        {
          myLogger.Trace($"Breakpoint was successfully set at 0x{arg.Address:X}");
          return true;
        }

        // A patch recorded by the runtime but not visible in memory is removed so the runtime and
        // memory agree.
        process2.ClearUnmanagedBreakpoint(arg.Address).AssertSucceeded();
        myLogger.Trace("Breakpoint was not set successfully");
        return false;
      }

      return process2.ClearUnmanagedBreakpoint(arg.Address) == 0;
    }

    private bool? MemoryProtectionRestrictsWriting(ulong address)
    {
      mySession.CorProcess.GetHandle(out IntPtr handle).AssertSucceeded();
      var memoryBasicInfo = new MEMORY_BASIC_INFORMATION();

      var infoSize = Marshal.SizeOf<MEMORY_BASIC_INFORMATION>();
      var bytesReturned = Kernel32Dll.VirtualQueryEx(handle, unchecked((IntPtr) address), ref memoryBasicInfo, infoSize);

      // A short read from VirtualQueryEx gives null, meaning the protection is unknown.
      if (bytesReturned != infoSize)
        return null;

      // protection constants that allow writing.
      var writableProtectConstants = new[]
      {
        MemoryProtectionConstants.PAGE_READWRITE,
        MemoryProtectionConstants.PAGE_WRITECOPY,
        MemoryProtectionConstants.PAGE_EXECUTE_READWRITE,
        MemoryProtectionConstants.PAGE_EXECUTE_WRITECOPY,
        MemoryProtectionConstants.PAGE_WRITECOMBINE
      };

      // Modifier bits such as PAGE_GUARD stop an exact match, so such a page counts as restricting
      // writes.
      return !writableProtectConstants.Contains((MemoryProtectionConstants)(int)memoryBasicInfo.Protect);
    }

    /// <summary>
    /// Works as layer above VirtualProtectEx.
    /// </summary>
    private MemoryProtectionConstants? ChangeMemoryProtection(ulong address, MemoryProtectionConstants newProtect)
    {
      mySession.CorProcess.GetHandle(out IntPtr handle).AssertSucceeded();

      // The change covers one byte, which Windows widens to the whole page that holds the address.
      var success = Kernel32Dll.VirtualProtectEx(handle, unchecked((IntPtr) address), unchecked((UIntPtr) 1),
        (uint)(int) newProtect, out var protect);

      if (!success.ToBool())
        return null;

      // Returns the previous protection so the caller can restore it, or null if VirtualProtectEx
      // failed.
      return unchecked((MemoryProtectionConstants) (int) protect);
    }
  }
}
