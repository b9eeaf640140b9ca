/*
 * Runs a helper method inside the debuggee by function evaluation, passing a 64-bit address, and
 * returns the helper's result. It also records the debuggee's runtime version when the core
 * library loads.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.RuntimeEventProcessing;

namespace Mono.Debugging.Win32
{
  public partial class CorDebuggingHelper
  {
    // The helpers are static methods of a class named DebuggingHelpers in a module of the debuggee, taking the address.
    // A debuggee that lacks them first loads this debugger's own helper assembly, which lies beside it.
    protected override ICorValue CallHelper(IStackFrame frame, IValueFetchOptions options, string method, long address)
    {
      var domain = myDebuggerSession.AppDomainsManager.GetAppDomainInfoById(frame.GetAppDomainId());
      (ICorDebugModule Module, uint Token) Find() => (
        from info in domain.GetAllModules()
        where !info.IsCorLib
        from type in info.Metadata.MetadataAssembly.GetTypes()
        where type.Name == "DebuggingHelpers"
        from helper in type.GetMethods()
        where helper.Name == method && helper.IsStatic
        select (info.Module, helper.Token.Value)).FirstOrDefault();
      var (module, token) = Find();
      if (module == null)
      {
        // Assembly.LoadFrom is picked as the single one-parameter overload; Single throws when
        // there is none or more than one.
        var corLib = domain.GetAllModules().First(info => info.IsCorLib);
        var loadFrom = corLib.Metadata.MetadataAssembly.GetTypeInfoFromQualifiedName("System.Reflection.Assembly").GetMethods()
          .Single(m => m.Name == "LoadFrom" && m.Parameters.Length == 1);
        var path = Path.Combine(Path.GetDirectoryName(typeof(CorDebuggingHelper).Assembly.Location)!, "Mono.Debugging.Win32.Helpers.dll");
        // The path string is first created in the target so it can be passed as the eval argument.
        // Each eval here gets a fresh eval object from the frame.
        var pathValue = myDebuggerSession.NewString(frame, options, frame.CreateEval(), path);
        myDebuggerSession.RuntimeInvoke(frame, new CorFunctionCall(myDebuggerSession, corLib.Module.GetFunctionFromToken(loadFrom.Token.Value), [], [pathValue],
          frame.CallStack.Thread, options, frame.CreateEval()), options);
        (module, token) = Find();
      }
      if (module == null)
        throw new NotSupportedException($"The debuggee has no debugging helper for {method}");
      var eval = frame.CreateEval();
      // The address goes in as an ELEMENT_TYPE_I8 value; BitConverter writes its 8 bytes in the
      // machine's byte order.
      eval.CreateValue(CorElementType.ELEMENT_TYPE_I8, null, out var argument);
      argument.QI<ICorDebugGenericValue>().SetValue(BitConverter.GetBytes(address));
      var call = new CorFunctionCall(myDebuggerSession, module.GetFunctionFromToken(token), [], [argument], frame.CallStack.Thread, options, eval);
      return SimpleCorValue.Create(myDebuggerSession.RuntimeInvoke(frame, call, options));
    }
  }

  // The debuggee's runtime version is that of its core library.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDebugeeRuntimeDetector(CorDebuggerSession session) : ICorLibLoadListener
  {
    /// <summary>
    /// Sets the debuggee's runtime version to the assembly version of the core library.
    /// </summary>
    public void OnCorLibLoaded(CorModuleInfo moduleInfo) => session.DebugeeRuntime.Version = moduleInfo.Metadata.MetadataAssembly.AssemblyName.Version;
  }
}
