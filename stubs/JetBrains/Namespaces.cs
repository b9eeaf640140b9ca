// Stand-in for the maker's platform libraries: namespaces that src/ imports but takes nothing from. A namespace
// only exists in a referenced assembly through a public type, so each gets one empty marker type.
namespace JetBrains.Collections { public static class NamespaceMarker { } }
namespace JetBrains.Debugger.Common.Util { public static class NamespaceMarker { } }
namespace JetBrains.Diagnostics.StringInterpolation { public static class NamespaceMarker { } }
namespace JetBrains.Platform.Interop.ComInterop { public static class NamespaceMarker { } }
namespace JetBrains.Platform.Interop.WinApi.Constants { public static class NamespaceMarker { } }
namespace JetBrains.UI.PSI.WinApi { public static class NamespaceMarker { } }
namespace JetBrains.UI.Util { public static class NamespaceMarker { } }
namespace JetBrains.Util.Dotnet.ManagedEnv { public static class NamespaceMarker { } }
namespace JetBrains.Util.InvokeChildProcess { public static class NamespaceMarker { } }
namespace JetBrains.Debugger.CorApi.ComInterop.Impl { public static class NamespaceMarker { } }
namespace JetBrains.Metadata.Access { public static class NamespaceMarker { } }
namespace JetBrains.Metadata.Debug { public static class NamespaceMarker { } }
namespace JetBrains.Metadata.Utils { public static class NamespaceMarker { } }
namespace JetBrains.Debugger.CorApi.Utils.PdbUtils { public static class NamespaceMarker { } }
namespace JetBrains.Metadata.Access.ReflectionEx { public static class NamespaceMarker { } }
namespace JetBrains.Metadata.Utils.CodeTextWriter { public static class NamespaceMarker { } }
