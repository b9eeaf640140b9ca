/*
 * Maps the state machine of an async stack frame to the loaded runtime module that defines its
 * type.
 */
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.CallStacks.Async
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAsyncMethodInfoProvider : IAsyncMethodInfoProvider<ICorDebugModule, ICorFrame>
  {
    private readonly CorDebuggerSession mySession;

    public CorAsyncMethodInfoProvider(CorDebuggerSession session) => mySession = session;

    // The loaded module that defines the state machine's type.
    public ICorDebugModule RetrieveModuleForStateMachine(AsyncStackFrame<ICorFrame> frame)
    {
      // This only works when the state machine type is a JetBrains-backed class type with a known
      // assembly; any other case gives null.
      var assembly = ((frame.AsyncAsyncStateMachine?.Type as JetMetadataTypeLite)?.MetadataType as IMetadataClassType)?.Type?.Assembly;
      if (assembly == null)
        return null;
      // Scans every module of every app domain and takes the first one whose metadata has the same
      // assembly id. Reading Metadata loads each module's file on first access. A module without
      // readable metadata never matches, and if nothing matches the result is null.
      return mySession.AppDomainsManager.GetAllAppDomains().SelectMany(domain => domain.GetAllModules())
        .FirstOrDefault(module => module.Metadata?.MetadataAssembly?.Id == assembly.Id)?.Module;
    }
  }
}
