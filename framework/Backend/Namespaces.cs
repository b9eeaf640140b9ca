// Namespaces the back end imports that hold no framework type it needs yet.
namespace Mono.Debugging.Backend {}
namespace Mono.Debugging.Backend.Evaluation {}
namespace Mono.Debugging.Backend.ExpressionEvaluation.ExpressionTree {}
namespace Mono.Debugging.Backend.Memory {}
namespace Mono.Debugging.Backend.ObjectId {}

namespace Mono.Debugging.Backend.TypeRender {}
namespace Mono.Debugging.Async.Graph.Fillers.Tasks {}
namespace Mono.Debugging.ExternalProviders {}
namespace Mono.Debugging.Soft {}
namespace Mono.Debugging.Tools {}
namespace Mono.Debugging.Tools.Impl {}
