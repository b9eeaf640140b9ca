// Stand-in for the maker's ICorDebug wrapper library (JetBrains.Debugger.CorApi.ComInterop): helper extensions over the
// ICorDebug* interfaces, written from their call sites.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using SharpGen.Runtime;

namespace JetBrains.Debugger.CorApi.ComInterop
{
  public static class ComInteropEx
  {
    public static T QueryInterfaceOrNull<T>(this IUnknown obj) where T : class => obj.QI<T>();

    public static (int, IEnumerable<ICorDebugChain>) GetChainsSafe(this ICorDebugThread thread)
    {
      var hr = thread.GetChains(out var chains);
      return (hr, hr < 0 ? Array.Empty<ICorDebugChain>() : chains);
    }

    public static (int, IEnumerable<ICorDebugFrame>) GetFramesSafe(this ICorDebugChain chain)
    {
      var hr = chain.GetFrames(out var frames);
      return (hr, hr < 0 ? Array.Empty<ICorDebugFrame>() : frames);
    }

    public static ICorDebugFunction GetFunctionSafe(this ICorDebugFrame frame)
    {
      try { return frame.GetFunction(); }
      catch (COMException) { return null; }
    }

    public static IEnumerable<ILInstruction> EnumerateILInstructions(this ICorDebugFunction function, uint begin, uint end)
    {
      var code = function.GetILCode();
      Marshal.ThrowExceptionForHR(code.GetSize(out var size));
      var bytes = new byte[size];
      Marshal.ThrowExceptionForHR(code.GetCode(0, size, size, bytes, out _));
      return ILReader.Read(bytes, begin, end);
    }

    public static void DeactivateIfNeeded(this ICorDebugStepper stepper)
    {
      if (stepper.IsActive(out var active) >= 0 && active != 0)
        Marshal.ThrowExceptionForHR(stepper.Deactivate());
    }

    public static IList<ICorDebugType> ToList(this ICorDebugTypeEnum types, Func<ICorDebugTypeEnum, EnumNext<ICorDebugType>> next)
    {
      var result = new List<ICorDebugType>();
      var buffer = new ICorDebugType[1];
      var nextItems = next(types);
      while (nextItems(1, buffer, out var fetched) >= 0 && fetched == 1)
        result.Add(buffer[0]);
      return result;
    }

    public static List<CorDebugExceptionObjectStackFrame> ToList(this ICorDebugExceptionObjectCallStackEnum frames)
    {
      var result = new List<CorDebugExceptionObjectStackFrame>();
      var buffer = new CorDebugExceptionObjectStackFrame[1];
      while (frames.Next(1, buffer, out var fetched) >= 0 && fetched == 1)
        result.Add(buffer[0]);
      return result;
    }

    public static ICorDebugType Type(this ICorDebugValue value) => value.GetExactType();

    public static bool IsBoxed(this ICorDebugValue value) => value.Is<ICorDebugBoxValue>();

    public static ICorDebugValue Unwrap(this ICorDebugValue value) => value.QI<ICorDebugBoxValue>() is { } box ? box.GetObject() : value;

    public static ICorDebugHandleValue GetPinnedHandleValue(this ICorDebugValue value) =>
      value.QI<ICorDebugHeapValue2>() is { } heap && heap.CreateHandle(CorDebugHandleType.HANDLE_PINNED, out var handle) >= 0 ? handle : null;

    public static void CopyTo(this ICorDebugValue source, ICorDebugValue target)
    {
      if (source.QI<ICorDebugReferenceValue>() is { } sourceRef && target.QI<ICorDebugReferenceValue>() is { } targetRef)
        Marshal.ThrowExceptionForHR(targetRef.SetValue(sourceRef.GetValue()));
      else
        Marshal.ThrowExceptionForHR(target.QIStrong<ICorDebugGenericValue>().SetValue(source.QIStrong<ICorDebugGenericValue>().GetValue()));
    }

    public static int ReadFromMemory(this ICorDebugGenericValue value, ICorDebugProcess process, long address)
    {
      var buffer = new byte[value.GetSize()];
      var hr = process.ReadMemory((ulong) address, (uint) buffer.Length, buffer, out _);
      return hr < 0 ? hr : value.SetValue(buffer);
    }

    public static void WriteValueToMemory<T>(this ICorDebugProcess process, ulong address, T value) where T : unmanaged
    {
      var buffer = new byte[Marshal.SizeOf<T>()];
      MemoryMarshal.Write(buffer, in value);
      Marshal.ThrowExceptionForHR(process.WriteMemory(address, (uint) buffer.Length, buffer, out _));
    }
  }

  public delegate int EnumNext<T>(uint celt, T[] values, out uint fetched);

  public static class ICorDebugFrameEx
  {
    public enum CorFrameType { ILFrame, NativeFrame, InternalFrame }

    public static ICorDebugFunction GetFunction(ICorDebugFrame frame) => frame.GetFunction();
    public static uint GetToken(ICorDebugFunction function) => function.GetToken();
  }

  public static class ICorDebugProcessEx
  {
    public static ICorDebugValue GetObject(ICorDebugProcess process, ulong address) => process.GetObject(address);

    public static bool IsRunning(ICorDebugProcess process) => process.IsRunning(out var running) >= 0 && running != 0;

    public static bool IsNotRuntimeThread(ICorDebugProcess process, int threadId) =>
      process.GetThread(threadId, out var thread) < 0 || thread == null;

    public static bool TryGetThreadIfExistsAndManaged(ICorDebugProcess process, int threadId, out ICorDebugThread thread) =>
      process.GetThread(threadId, out thread) >= 0 && thread != null;

    public static byte[] ReadMemory(ICorDebugProcess process, ulong address, uint size)
    {
      var buffer = new byte[size];
      Marshal.ThrowExceptionForHR(process.ReadMemory(address, size, buffer, out _));
      return buffer;
    }
  }

  public static class ICorDebugFunctionEx
  {
    public static ICorDebugModule GetModule(ICorDebugFunction function) => function.GetModule();
  }

  public static class ICorDebugModuleEx
  {
    public static ICorDebugClass TryGetCorDebugClassFromQualifiedName(this ICorDebugModule module, string qualifiedName,
      IMetadataAssemblyInternals metadata) =>
      metadata.GetTypeInfoFromQualifiedName(qualifiedName) is { } type && module.GetClassFromToken(type.Token.Value, out var cls) >= 0
        ? cls
        : null;

    public static string GetNameSafe(this ICorDebugModule module)
    {
      try { return module.GetName(); }
      catch (COMException) { return null; }
    }
  }

  public static class ICorDebugClassEx
  {
    public static ICorDebugType GetParameterizedType(ICorDebugClass cls, CorElementType elementType, ICorDebugType[] typeArgs) =>
      cls.GetParameterizedType(elementType, typeArgs);
  }
}
