/*
 * Bridges ICorDebug runtime objects (types, functions, frames, threads) to the metadata reader's
 * types and methods, and adds small eval, thread and runtime-version helpers. Lookups go through
 * the session's per-module metadata. Element types that are not classes or value types are
 * resolved by name in the core library. CorDebugTypeEx.GetPrimitiveTypeName supplies that name to
 * both GetMetadataType and GetCorTypeClass, so the two agree on which runtime type stands for an
 * element type. Most lookups return null rather than throw when a module has no metadata or a
 * token does not resolve.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32
{
  public static class CorMetadataUtil
  {
    /// <summary>
    /// Builds the metadata type recursively. Classes and value types resolve by token in their own
    /// module, with each type argument converted by the same method. Arrays and pointers wrap their
    /// first type parameter. Every other element type is looked up by name in the core library. A
    /// null type, or a module without metadata, yields null.
    /// </summary>
    public static IMetadataType GetMetadataType(this ICorDebugType type, CorDebuggerSession session)
    {
      if (type == null)
        return null;
      var elementType = type.Type();
      switch (elementType)
      {
        case CorElementType.ELEMENT_TYPE_CLASS or CorElementType.ELEMENT_TYPE_VALUETYPE:
          // For example, a generic class instantiated with int resolves its class from the token,
          // and its single argument (ELEMENT_TYPE_I4) goes through the default branch as
          // System.Int32.
          var cls = type.GetClass();
          cls.GetToken(out var token);
          var info = session.GetMetadataForModule(cls.GetModule())?.GetTypeInfoFromToken(new MetadataToken(token));
          return info == null
            ? null
            : MetadataTypeFactory.CreateClassType(info, type.TypeParameters(false).Select(t => t.GetMetadataType(session)).ToArray());
        case CorElementType.ELEMENT_TYPE_SZARRAY or CorElementType.ELEMENT_TYPE_ARRAY:
          // The element type comes from the first type parameter; the last flag is true only for
          // ELEMENT_TYPE_SZARRAY.
          return MetadataTypeFactory.CreateArrayType(type.TypeParameters(false).FirstOrDefault().GetMetadataType(session), 1,
            elementType == CorElementType.ELEMENT_TYPE_SZARRAY);
        case CorElementType.ELEMENT_TYPE_PTR or CorElementType.ELEMENT_TYPE_BYREF:
          return MetadataTypeFactory.CreatePointerType(type.TypeParameters(false).FirstOrDefault().GetMetadataType(session));
        default:
          // Each step is null-conditional, so a missing core library module or missing metadata
          // gives null. Element types that GetPrimitiveTypeName does not list fall back to
          // System.Object.
          var corLib = session.AppDomainsManager.GetCorLibModule()?.Metadata?.MetadataAssembly;
          var primitive = corLib?.GetTypeInfoFromQualifiedName(CorDebugTypeEx.GetPrimitiveTypeName(elementType));
          return primitive == null ? null : MetadataTypeFactory.CreateClassType(primitive);
      }
    }

    /// <summary>
    /// Returns null when the function is null or its module has no metadata; otherwise resolves the
    /// function's method token.
    /// </summary>
    public static MethodSpecification GetMethodInfo(this ICorDebugFunction function, CorDebuggerSession session) =>
      function == null ? null : session.GetMetadataForModule(function.GetModule())?.GetMethodFromToken(new MetadataToken(function.GetToken()));

    public static IMetadataMethod GetMetadataMethod(CorDebuggerSession session, ICorDebugModule module, uint token) =>
      session.GetMetadataForModule(module)?.GetMethodFromToken(new MetadataToken(token))?.Method;

    /// <summary>
    /// Returns null for a null frame, or when GetFunctionSafe yields no function.
    /// </summary>
    public static IMetadataMethod GetMetadataMethod(CorDebuggerSession session, ICorFrame frame) =>
      frame?.GetFunctionSafe() is { } function ? GetMetadataMethod(session, function.GetModule(), function.GetToken()) : null;

    /// <summary>
    /// Class and value types belong to their class's module. Primitives, arrays and pointers are
    /// attributed to the core library module passed in.
    /// </summary>
    public static ICorDebugModule GetCorTypeModule(ICorDebugType type, ICorDebugModule corLibModule) =>
      type.Type() is CorElementType.ELEMENT_TYPE_CLASS or CorElementType.ELEMENT_TYPE_VALUETYPE
        ? type.GetClass().GetModule()
        : corLibModule;

    public static ICorDebugModule GetCorTypeModule(ICorDebugType type, CorDebuggerSession session, ICorDebugAppDomain appDomain) =>
      GetCorTypeModule(type, session.GetCoreLibModule(appDomain).Module);

    public static bool IsPointerLike(ICorDebugType type) =>
      type.Type() is CorElementType.ELEMENT_TYPE_PTR or CorElementType.ELEMENT_TYPE_BYREF;
  }

  public static class CorDebugUtil
  {
    /// <summary>
    /// Throws only for STA; MTA and an unknown apartment state both pass.
    /// </summary>
    public static void AssertMTA()
    {
      if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        throw new InvalidOperationException("ICorDebug must be called from an MTA thread");
    }

    /// <summary>
    /// The HRESULT prints as eight uppercase hex digits: 255 gives 0x000000FF, and a negative value
    /// prints its two's-complement bits.
    /// </summary>
    public static string GetSetIPErrorMessage(int hr) => $"Unable to set the next statement (HRESULT 0x{hr:X8})";

    public static bool IsStateMachineMoveNextMethod(this ICorDebugFunction function, CorDebuggerSession session) =>
      IsStateMachineMoveNextMethod(function.GetMethodInfo(session));

    /// <summary>
    /// False for null method info. A MoveNext method counts only when its declaring type lists
    /// System.Runtime.CompilerServices.IAsyncStateMachine by full name among its interfaces.
    /// </summary>
    public static bool IsStateMachineMoveNextMethod(MethodSpecification methodInfo) =>
      methodInfo?.Method is { Name: "MoveNext" } method &&
      method.DeclaringType.Interfaces.Any(i => i.Type.FullyQualifiedName == "System.Runtime.CompilerServices.IAsyncStateMachine");

    /// <summary>
    /// Only the listed HRESULTs become an EvaluatorException carrying the code in hex; every other
    /// HRESULT gives null.
    /// </summary>
    public static Exception TryConvertToEvalException(COMException exception) =>
      exception.HResult switch
      {
        -2146233581 or -2146231262 or -2146231261 or -2146231259 or -2146231258 =>
          new EvaluatorException($"Evaluation is not allowed here (HRESULT 0x{exception.HResult:X8})"),
        _ => null
      };
  }

  public static class CorDebugFunctionUtil
  {
    public static bool TryReadIlMethodBody(ICorDebugFunction function, CorDebuggerSession session, out IMethodBody body, bool currentVersion)
    {
      // Reads the body from the module's metadata by the function's token; true only when
      // metadata, the method and its body are all found.
      body = CorMetadataUtil.GetMetadataMethod(session, function.GetModule(), function.GetToken())?.GetMethodBody();
      return body != null;
    }
  }

  public static class ICorDebugThreadUtil
  {
    public static (ICorDebugILFrame frame, IManagedSymbolMethod method) GetActiveFrameInformation(this ICorDebugThread thread, CorDebuggerSession session)
    {
      // The active frame must be an IL frame and its method must have symbols; otherwise an
      // InvalidOperationException is thrown, so callers get both parts or neither.
      var frame = thread.GetActiveFrame().QI<ICorDebugILFrame>() ?? throw new InvalidOperationException("The active frame is not an IL frame");
      var function = frame.GetFunction();
      var method = session.GetModuleSymbols(function.GetModule()).GetSymbolMethod(function, SymbolsSourceType.Default)
                   ?? throw new InvalidOperationException("No symbols for the active frame");
      return (frame, method);
    }

    // On Linux the main thread's id is the process id; the runtime enumerates threads in no set order there.
    public static bool IsMainThread(this ICorDebugThread thread, CorDebuggerSession session) =>
      (OperatingSystem.IsLinux() ? session.CorProcess.GetPid() : session.CorProcess.GetThreads().FirstOrDefault()?.GetThreadId()) == thread.GetThreadId();

    public static ICorDebugFrame TryGetActiveFrame(this ICorDebugThread thread)
    {
      try
      {
        // Any exception from GetActiveFrame becomes null, so callers test for null instead of
        // catching.
        return thread.GetActiveFrame();
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static ICorValue GetActiveException(this ICorDebugThread thread, CorDebuggerSession session) =>
      thread.GetCurrentException() is { } exception ? SimpleCorValue.Create(exception) : null;
  }

  public static class RuntimeVersionUtil
  {
    public static readonly Version NET_8_VERSION = new Version(8, 0);
    public static readonly Version NET_9_VERSION = new Version(9, 0);

    /// <summary>
    /// Delegates to the app domains manager for the given app domain id.
    /// </summary>
    public static Version GetRuntimeVersion(CorAppDomainsManager manager, ulong appDomainId) => manager.GetRuntimeVersion(appDomainId);
  }
}

namespace Mono.Debugging.Win32
{
  public static class CorDebugTypeEx
  {
    public static ICorDebugClass GetCorTypeClass(this ICorDebugType type, CorDebuggerSession session, ICorDebugAppDomain appDomain)
    {
      // Class and value types return their own class. Any other element type resolves its
      // primitive name in the app domain's core library; for example, ELEMENT_TYPE_STRING looks up
      // System.String.
      var elementType = type.Type();
      if (elementType is CorElementType.ELEMENT_TYPE_CLASS or CorElementType.ELEMENT_TYPE_VALUETYPE)
        return type.GetClass();
      var corLib = session.GetCoreLibModule(appDomain);
      return corLib.Module.TryGetCorDebugClassFromQualifiedName(GetPrimitiveTypeName(elementType), corLib.Metadata?.MetadataAssembly.Internals);
    }

    /// <summary>
    /// Maps each primitive element type to its runtime type name. Anything unlisted, including
    /// class, array and pointer kinds, becomes System.Object; for example, ELEMENT_TYPE_U gives
    /// System.UIntPtr.
    /// </summary>
    public static string GetPrimitiveTypeName(CorElementType elementType) =>
      elementType switch
      {
        CorElementType.ELEMENT_TYPE_BOOLEAN => "System.Boolean",
        CorElementType.ELEMENT_TYPE_CHAR => "System.Char",
        CorElementType.ELEMENT_TYPE_I1 => "System.SByte",
        CorElementType.ELEMENT_TYPE_U1 => "System.Byte",
        CorElementType.ELEMENT_TYPE_I2 => "System.Int16",
        CorElementType.ELEMENT_TYPE_U2 => "System.UInt16",
        CorElementType.ELEMENT_TYPE_I4 => "System.Int32",
        CorElementType.ELEMENT_TYPE_U4 => "System.UInt32",
        CorElementType.ELEMENT_TYPE_I8 => "System.Int64",
        CorElementType.ELEMENT_TYPE_U8 => "System.UInt64",
        CorElementType.ELEMENT_TYPE_R4 => "System.Single",
        CorElementType.ELEMENT_TYPE_R8 => "System.Double",
        CorElementType.ELEMENT_TYPE_I => "System.IntPtr",
        CorElementType.ELEMENT_TYPE_U => "System.UIntPtr",
        CorElementType.ELEMENT_TYPE_STRING => "System.String",
        CorElementType.ELEMENT_TYPE_VOID => "System.Void",
        _ => "System.Object"
      };

    public static ICorDebugType[] TypeParametersOnlyObject(this ICorDebugType type) => type.TypeParameters(false);
  }

  public static class CorDebugILFrameEx
  {
    public static IpAndMappingResult GetIPAndMappingResult(this ICorDebugILFrame frame)
    {
      // A failed GetIP HRESULT is raised through AssertSucceeded; on success the IP and its
      // mapping result are returned together.
      JetBrains.UI.Interop.HResultsEx.AssertSucceeded(frame.GetIP(out var ip, out var mappingResult), "frame.GetIP(out ip, out mappingResult)");
      return new IpAndMappingResult(ip, mappingResult);
    }
  }
}
