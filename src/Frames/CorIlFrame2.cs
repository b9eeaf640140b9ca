/*
 * Extends the IL frame wrapper with ICorDebugILFrame2, used here only to list the frame's generic
 * type parameters.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Win32.Frames
{
  internal sealed class CorIlFrame2 : CorIlFrame, ICorIlFrame2
  {
    private static readonly ILogger ourLogger = Logger.GetLogger<CorIlFrame2>();
    
    private readonly ICorDebugILFrame2 myILFrame2;
    
    public CorIlFrame2(DebugKind kind, ICorDebugILFrame ilFrame, ICorDebugILFrame2 ilFrame2) 
      : base(kind, ilFrame)
    {
      myILFrame2 = ilFrame2;
    }

    public IList<ICorDebugType> EnumerateTypeParameters()
    {
      // On failure the error is traced and an empty list returned, so callers see no type
      // parameters instead of an exception; on success the enumerator is drained through Next.
      var result = myILFrame2.EnumerateTypeParameters(out var enumTypeParams);
      if (HResultHelpers.FAILED(result))
      {
        ourLogger.Trace($"Failed to enumerate frame type params: {HResultHelpers.GetFullMessageForHr((HResults) result)}");
        return new List<ICorDebugType>();
      }

      HResultsEx.AssertSucceeded(result, "ilFrame.EnumerateTypeParameters(out var enumTypeParams)");
      return enumTypeParams.ToList(ts => ts.Next);
    }

    public override bool Equals(object obj)
    {
      // Both the base IL frame and the ICorDebugILFrame2 interface must match, and the base check
      // already requires the same runtime type.
      return base.Equals(obj)
             && obj is CorIlFrame2 rhs && Equals(rhs);
    }

    private bool Equals(CorIlFrame2 other)
    {
      return GetType() == other.GetType() && Equals(myILFrame2, other.myILFrame2);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Mixes the base hash with the second interface's hash by multiplying by 397 and XORing;
        // unchecked lets the product wrap on overflow.
        return (base.GetHashCode() * 397) ^ (myILFrame2 != null ? myILFrame2.GetHashCode() : 0);
      }
    }

    public override bool Equals(ICorFrame other)
    {
      return base.Equals(other)
             && other is CorIlFrame2 rhs && Equals(rhs);
    }
  }
}
