/*
 * Wraps an ICorDebugILFrame and exposes its locals, arguments, instruction pointer and their
 * counts. Value reads turn a failed HRESULT into a ValueErrors exception and wrap a successful
 * read in SimpleCorValue. The IP comes in a throwing form and a null-returning form. Equality and
 * hashing rest on the wrapped COM frame.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Win32.Threads;
using static JetBrains.Debugger.CorApi.ComInterop.ICorDebugFrameEx;

namespace Mono.Debugging.Win32.Frames
{
  internal class CorIlFrame : CorFrameBase, ICorIlFrame
  {
    private readonly ICorDebugILFrame myILFrame;
    
    public CorIlFrame(DebugKind kind, ICorDebugILFrame ilFrame) 
      : base(kind, ilFrame)
    {
      myILFrame = ilFrame;
    }

    public ICorValue GetLocalVariable(int index)
    {
      var hResult = myILFrame.GetLocalVariable(index, out var value);
      if (HResultHelpers.FAILED(hResult))
      {
        throw ValueErrors.LocalVariableReadError(HResultHelpers.GetFullMessageForHr((HResults) hResult));  
      }

      return SimpleCorValue.Create(value);
    }

    public override CorFrameType GetFrameType()
    {
      return CorFrameType.ILFrame;
    }

    public ICorDebugILFrame GetCorDebugFrame()
    {
      return myILFrame;
    }

    public IpAndMappingResult GetIPAndMappingResult()
    {
      // Asserts that GetIP succeeded; GetIPAndMappingResultSafe is the variant that returns null
      // on failure.
      HResultsEx.AssertSucceeded(myILFrame.GetIP(out var ip, out var mappingResult), "myILFrame.GetIP(out var ip, out var mappingResult)");
      return new IpAndMappingResult(ip, mappingResult);
    }

    public IpAndMappingResult? GetIPAndMappingResultSafe()
    {
      if (HResultHelpers.FAILED(myILFrame.GetIP(out var ip, out var mappingResult)))
      {
        return null;  
      }

      return new IpAndMappingResult(ip, mappingResult);
    }

    public uint GetLocalsCount()
    {
      // The count comes from the enumerator's GetCount, without reading each entry.
      HResultsEx.AssertSucceeded(myILFrame.EnumerateLocalVariables(out var enumLocalVars), "frame.EnumerateLocalVariables(out enumLocalVars)");
      HResultsEx.AssertSucceeded(enumLocalVars.GetCount(out var celtLocalVars), "enumLocalVars.GetCount(&celtLocalVars)");
      return celtLocalVars;
    }

    public uint GetArgumentsCount()
    {
      HResultsEx.AssertSucceeded(myILFrame.EnumerateArguments(out var enumArguments), "frame.EnumerateArguments(out enumArguments)");
      HResultsEx.AssertSucceeded(enumArguments.GetCount(out var celtArguments), "enumArguments.GetCount(&celtArguments)");
      return celtArguments;
    }

    public ICorValue GetArgument(int argumentIndex)
    {
      var hResult = myILFrame.GetArgument(argumentIndex, out var value);
      if (HResultHelpers.FAILED(hResult))
      {
        throw ValueErrors.ArgumentReadError(HResultHelpers.GetFullMessageForHr((HResults)hResult));
      }

      return SimpleCorValue.Create(value);
    }
    
    public override bool Equals(object obj)
    {
      return obj is CorIlFrame rhs && Equals(rhs);
    }
    
    public override bool Equals(ICorFrame other)
    {
      return other is CorIlFrame rhs && Equals(rhs);
    }

    private bool Equals(CorIlFrame other)
    {
      // Requiring the same runtime type keeps a CorIlFrame from equaling a CorIlFrame2 over the
      // same IL frame, so equality stays symmetric; the frames are then compared with
      // object.Equals, which also treats two nulls as equal.
      return GetType() == other.GetType() && Equals(myILFrame, other.myILFrame);
    }

    public override int GetHashCode()
    {
      // Uses the same field as Equals, so equal frames hash alike; a null frame hashes to 0.
      return myILFrame != null ? myILFrame.GetHashCode() : 0;
    }
  }
}
