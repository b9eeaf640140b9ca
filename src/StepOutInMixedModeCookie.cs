/*
 * Scoped switch of the stepper's unmapped-stop mask for step-out in mixed mode: the constructor
 * clears it and Dispose sets it back to stopping in unmanaged code, so it belongs in a using
 * block. Outside mixed mode both ends do nothing.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using Mono.Debugging.Win32.Steppers.Impl;

namespace Mono.Debugging.Win32
{
  /// <summary> StepOut impl differs for different run modes</summary>
  public readonly struct StepOutInMixedModeCookie : IDisposable
  {
    private readonly CorStepContext myStepContext;

    public StepOutInMixedModeCookie(CorStepContext stepContext)
    {
      myStepContext = stepContext;

      if (!stepContext.Session.IsMixedMode)
      {
        return;
      }

      var mask = CorDebugUnmappedStop.STOP_NONE;
      HResultsEx.AssertSucceeded(stepContext.Stepper.SetUnmappedStopMask(mask));
    }


    public void Dispose()
    {
      if (!myStepContext.Session.IsMixedMode)
      {
        return;
      }

      var mask = CorDebugUnmappedStop.STOP_UNMANAGED;
      HResultsEx.AssertSucceeded(myStepContext.Stepper.SetUnmappedStopMask(mask));
    }
  }
}
