// Namespaces that src/ imports but takes nothing from. A namespace only exists in a referenced assembly
// through a public type, so each gets one empty marker type.
namespace Debugger.Common.Breakpoints { public static class NamespaceMarker { } }
namespace Debugger.Common.CorDebug { public static class NamespaceMarker { } }
namespace Debugger.Common.Samples { public static class NamespaceMarker { } }
namespace Mono.Debugging.Backend.Evaluation { public static class NamespaceMarker { } }
namespace Mono.Debugging.Backend.Memory { public static class NamespaceMarker { } }
namespace Mono.Debugging.Backend.ObjectId { public static class NamespaceMarker { } }
namespace Mono.Debugging.Backend.TypeRender { public static class NamespaceMarker { } }
namespace Mono.Debugging.Client.StartInfos { public static class NamespaceMarker { } }
namespace Mono.Debugging.Client.TasksView { public static class NamespaceMarker { } }
namespace Mono.Debugging.Client.Values.Proxies { public static class NamespaceMarker { } }
namespace Mono.Debugging.Client.Values.TypeRender { public static class NamespaceMarker { } }
namespace Mono.Debugging.Evaluation.NewGen.DotNetCore { public static class NamespaceMarker { } }
namespace Mono.Debugging.Evaluation.NewGen.Utils { public static class NamespaceMarker { } }
namespace Mono.Debugging.Evaluation.TreeVisitor { public static class NamespaceMarker { } }
namespace Mono.Debugging.ExternalProviders { public static class NamespaceMarker { } }
namespace Mono.Debugging.Soft { public static class NamespaceMarker { } }
namespace Mono.Debugging.Tools { public static class NamespaceMarker { } }
namespace Debugger.Common.CorApi.Extensions { public static class NamespaceMarker { } }
namespace Debugger.Common.CorDebug.Native { public static class NamespaceMarker { } }
namespace Debugger.Common.MetadataAndPe.Framework { public static class NamespaceMarker { } }
namespace Mono.Debugging.Backend.ExpressionEvaluation.ExpressionTree { public static class NamespaceMarker { } }
namespace Mono.Debugging.Client.TasksView.Processors { public static class NamespaceMarker { } }
namespace Mono.Debugging.Tools.Impl { public static class NamespaceMarker { } }
namespace Mono.Debugging.Async.Graph.Fillers.Tasks { public static class NamespaceMarker { } }
