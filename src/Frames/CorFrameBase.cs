/*
 * Wraps raw CorDebug frames by kind: interfaces for IL, native and internal frames, a base class
 * holding the raw frame and its DebugKind, and ToCorFrame, which picks the wrapper by querying the
 * frame's interfaces. GetCallerSafe wraps the caller with the same kind, and IsJustMyCode asks the
 * runtime for a function's Just My Code status.
 */
using System.Collections.Generic;
using Mono.Debugging.Win32;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Win32.Frames
{
  public interface ICorFrame
  {
    ICorDebugFunction GetFunctionSafe();
    ICorDebugFunction GetFunction();
    uint GetFunctionTokenSafe();
    ICorDebugFrameEx.CorFrameType GetFrameType();
    ICorDebugFrame GetCorDebugFrame();
    bool IsJustMyCodeFrame();
    bool IsExceptionTrace { get; }
  }

  public interface ICorIlFrame : ICorFrame
  {
    new ICorDebugILFrame GetCorDebugFrame();
    ICorValue GetLocalVariable(int index);
    ICorValue GetArgument(int argumentIndex);
    IpAndMappingResult GetIPAndMappingResult();
    IpAndMappingResult? GetIPAndMappingResultSafe();
    uint GetLocalsCount();
    uint GetArgumentsCount();
  }

  public interface ICorIlFrame2 : ICorIlFrame
  {
    IList<ICorDebugType> EnumerateTypeParameters();
  }

  public interface ICorNativeFrame : ICorFrame
  {
    uint GetIP();
  }

  public interface ICorInternalFrame : ICorFrame
  {
    CorDebugInternalFrameType GetInternalFrameType();
  }

  public abstract class CorFrameBase : ICorFrame
  {
    private readonly ICorDebugFrame myFrame;

    protected CorFrameBase(DebugKind kind, ICorDebugFrame frame)
    {
      Kind = kind;
      myFrame = frame;
    }

    public DebugKind Kind { get; }

    public ICorDebugFrame GetCorDebugFrame() => myFrame;

    public ICorDebugFunction GetFunctionSafe() => myFrame.GetFunctionSafe();

    public ICorDebugFunction GetFunction() => ICorDebugFrameEx.GetFunction(myFrame);

    /// <summary>
    /// 0 stands for a frame whose function can't be obtained.
    /// </summary>
    public uint GetFunctionTokenSafe() => GetFunctionSafe()?.GetToken() ?? 0;

    /// <summary>
    /// A frame without a function never counts as Just My Code.
    /// </summary>
    public bool IsJustMyCodeFrame() => GetFunctionSafe()?.IsJustMyCode(Kind) ?? false;

    public bool IsExceptionTrace => false;

    public abstract ICorDebugFrameEx.CorFrameType GetFrameType();

    public abstract bool Equals(ICorFrame other);
  }

  public static class ICorFrameEx
  {
    public static ICorFrame ToCorFrame(this ICorDebugFrame frame, DebugKind kind)
    {
      if (frame == null)
        return null;
      // IL is tried first; an IL frame that also offers ICorDebugILFrame2 becomes CorIlFrame2,
      // which can list type parameters.
      if (frame.QI<ICorDebugILFrame>() is { } il)
        return il.QI<ICorDebugILFrame2>() is { } il2 ? new CorIlFrame2(kind, il, il2) : new CorIlFrame(kind, il);
      if (frame.QI<ICorDebugNativeFrame>() is { } native)
        return new CorNativeFrame(kind, native);
      if (frame.QI<ICorDebugInternalFrame>() is { } internalFrame)
        return new CorInternalFrame(kind, internalFrame);
      // Frames of any other kind give null, as does null input.
      return null;
    }

    public static ICorFrame GetCallerSafe(this ICorFrame frame)
    {
      var caller = frame?.GetCorDebugFrame()?.GetCaller();
      // A wrapper not derived from CorFrameBase carries no kind, so its caller gets the default
      // one.
      return caller?.ToCorFrame(frame is CorFrameBase b ? b.Kind : default);
    }

    public static bool IsJustMyCode(this ICorDebugFunction function, DebugKind kind)
    {
      // With VMLessSymbols no function counts as Just My Code.
      if (kind == DebugKind.VMLessSymbols)
        return false;
      // A missing ICorDebugFunction2 or a negative HRESULT counts as not Just My Code.
      return function.QI<ICorDebugFunction2>() is { } f2 && f2.GetJMCStatus(out var isJmc) >= 0 && isJmc != 0;
    }
  }
}
