// Namespaces that files import but that hold no type of their own here.
namespace Mono.Debugging.Win32.ModulesCache { }
namespace Mono.Debugging.Win32.MetadataLite { }
namespace Mono.Debugging.Win32.Processes { }
namespace Mono.Debugging.Win32.TypeUniverses { }
namespace Mono.Debugging.Win32.ManagedTypesWrapperServices { }
namespace Mono.Debugging.Win32.CorDebugEval { }
namespace Mono.Debugging.Win32.Values.ValueReferencesRealizations { }
namespace Mono.Debugging.Win32.Values.ValueReferencesRealizations.Invalid { }
