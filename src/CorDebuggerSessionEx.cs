/*
 * Extension helpers on CorDebuggerSession. They format a debuggee type's CLR-style name, report a
 * platform value, and build a struct value in the debuggee from raw memory at a given address.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.HabitatDetector;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.ModulesCache;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Win32.Values;
using System.Linq;
using Mono.Debugging.Utils;

namespace Mono.Debugging.Win32 {
  public static class CorDebuggerSessionEx {
    /// <summary>
    /// A null type gives an empty string. For a class type backed by COM metadata that lists COM
    /// interfaces, the first interface's name is returned instead of the class name. Every other
    /// type is formatted from its own metadata type.
    /// </summary>
    public static string GetTypeName([NotNull] this CorDebuggerSession corDebuggerSession, [CanBeNull] ICorDebugType type) {
      if (type == null)
        return string.Empty;

      var metadataType = CorMetadataUtil.GetMetadataType(type, corDebuggerSession);
      if (metadataType is IMetadataClassType metadataClassType && metadataClassType.Type is ComMetadataTypeInfo comMetadataTypeInfo) {
        if (!comMetadataTypeInfo.ComInterfaces.IsEmpty())
          return MetadataUtil.FormatTypeNameClrStyle(comMetadataTypeInfo.ComInterfaces.First());

        return MetadataUtil.FormatTypeNameClrStyle(metadataType);
      }

      return MetadataUtil.FormatTypeNameClrStyle(metadataType);
    }

    /// <summary>
    /// Reads PlatformUtil.RuntimePlatform and does not consult the session or the debuggee.
    /// </summary>
    public static JetPlatform GetTargetProcessPlatform(this CorDebuggerSession corDebuggerSession) {
      return PlatformUtil.RuntimePlatform;
    }

    /// <summary>
    /// Builds the struct in two steps. First it allocates an instance of the reified type without
    /// running a constructor. Then it unboxes that instance to ICorDebugGenericValue and overwrites
    /// its contents with the bytes read from the process at address. The HRESULT of the read is
    /// passed to HResultsEx.AssertSucceeded. The reified type must be a CorReifiedType and the
    /// frame an IStackFrame&lt;ICorFrame&gt;, or the casts throw.
    /// </summary>
    public static ICorDebugValue CopyStructFromMemory([NotNull] this CorDebuggerSession corDebuggerSession, long address, [NotNull] IStackFrame frame, [NotNull] IMetadataTypeLite structType, [NotNull] IValueFetchOptions options) {
      var reifiedStructType = (CorReifiedType)corDebuggerSession.TypeUniverse.GetReifiedType(frame.GetAppDomainId(), structType);
      var structCorValue = reifiedStructType.CorType.NewObjectNoConstructor((IStackFrame<ICorFrame>)frame, corDebuggerSession, options);
      
      HResultsEx.AssertSucceeded(CorValueUtil.GetRealObject<ICorDebugGenericValue>(structCorValue, corDebuggerSession, true).ReadFromMemory(corDebuggerSession.CorProcess, address));

      return structCorValue;
    }
  }
}
