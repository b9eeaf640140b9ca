// Stand-in for the maker's ICorDebug wrapper library: namespaces that the back end imports but from which it calls
// nothing, declared so that its using directives resolve.
namespace JetBrains.Debugger.CorApi { }
namespace JetBrains.Debugger.CorApi.ComInterop.Impl { }
namespace JetBrains.Debugger.CorApi.Utils.PdbUtils { }
