/*
 * Gives the expression compiler the method and type context for a debugger stack frame, working on
 * the Cor debugging API. GetFrameInfo finds the function and instruction pointer behind a frame.
 * For async frames it uses the state machine's MoveNext function and the async frame's IL offset,
 * through RetrieveModuleAndFunctionIfAsyncFrame. It then gathers module metadata, tokens, symbols
 * and extra evaluation objects into one MethodInfoForCompilation. GetTypeInfo maps a metadata type
 * to the metadata of its defining module and its type token. A frame that is not a Cor IL frame,
 * missing metadata or a missing symbol reader gives null, while a missing corlib or type token
 * throws.
 */
using System;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.SyntheticVariable;
using Mono.Debugging.Client;
using Mono.Debugging.Client.AppDomainsInfo;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CallStacks.Async;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Backend.CallStacks.Async;
using SymbolsSourceType = Debugger.Common.SymbolsSourceType;

namespace Mono.Debugging.Win32.Evaluation.NewGen.Compilation
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorCompilationInfoProvider(
    ILogger logger, IUserObjects<ICorValue> userObjects, CorDebuggerSession session, ITypeUniverse typeUniverse,
    ISyntheticInfoProvider<ICorValue> syntheticInfoProvider, CorAsyncMethodInfoProvider corAsyncMethodInfoProvider) : ICompilationInfoProvider
  {
    public MethodInfoForCompilation GetFrameInfo(IStackFrame stackFrame, IValueFetchOptions options)
    {
      var corStackFrame = stackFrame.CorILFrame();

      // Frames that don't resolve to a Cor IL frame give null, so callers must handle a null
      // result rather than an exception.
      if (corStackFrame == null)
        return null;

      // Null means either a non-async frame or an async frame whose module or MoveNext could not
      // be resolved; both fall back to the physical frame's own function.
      var asyncInfo = RetrieveModuleAndFunctionIfAsyncFrame(stackFrame);
      var corDebugFunction = asyncInfo == null
        ? corStackFrame.GetFunction()
        : asyncInfo.Value.corFunction;

      // For async frames the IP is an IL offset taken from the async frame, not a native IP, so
      // both branches feed the same int argument later.
      var ip = asyncInfo?.asyncStateMachineIp ?? corStackFrame.GetIPAndMappingResult().IP;
      var module = corDebugFunction.GetModule();
      // Metadata comes from the module of the chosen function, which for async frames is the state
      // machine's module.
      var moduleMetadata = session.AppDomainsManager.GetOrCreateModuleInfo(module).Metadata;
      if (moduleMetadata == null)
      {
        logger.Trace("There is no metadata for given module");
        return null;
      }

      // Each token query asserts the HRESULT instead of returning null.
      corDebugFunction.GetToken(out var methodToken).AssertSucceeded("corDebugFunction.GetToken()");
      corDebugFunction.GetLocalVarSigToken(out var localVarSigToken).AssertSucceeded("corDebugFunction.GetLocalVarSigToken()");
      // The function's current version number is passed on as the method version.
      corDebugFunction.GetCurrentVersionNumber(out var methodVersion).AssertSucceeded("corDebugFunction.GetCurrentVersionNumber()");
      // A missing symbol reader stops compilation info entirely, even though metadata is present.
      var symbolReader = session.GetModuleSymbols(module);
      if (symbolReader == null)
      {
        logger.Trace($"There is no symbol reader for module {moduleMetadata.MetadataAssembly.AssemblyName}");
        return null;
      }
      
      var method = symbolReader.GetMethod(methodToken, SymbolsSourceType.Native);
      // User-created objects selected by the options come first, then Roslyn alias info for this
      // frame. Both are materialised once into an array.
      var additionalCreatedObjects = UserObjectsUtil.GetUserObjects(userObjects, options)
                                                    .Concat(syntheticInfoProvider.GetInfoForRoslynAliases(stackFrame))
                                                    .ToArray();

      // Tokens, IP and version arrive as unsigned values and are cast to int here.
      return new MethodInfoForCompilation(moduleMetadata, (int)methodToken, (int)ip, (int)localVarSigToken, method, symbolReader, SymbolsSourceType.Native, additionalCreatedObjects, (int)methodVersion);
    }

    public TypeInfoForCompilation GetTypeInfo(IStackFrame stackFrame, IMetadataTypeLite type)
    {
      if (stackFrame.CorILFrame() == null)
        return null;

      // The cast assumes the type universe returns a CorReifiedType for this app domain; any other
      // type throws InvalidCastException.
      var corType = ((CorReifiedType)typeUniverse.GetReifiedType(stackFrame.GetAppDomainId(), type)).CorType;
      // A missing app domain info and a missing corlib both end in the same
      // InvalidOperationException.
      var corLib = ((CorAppDomainInfo)session.AppDomainsManager.GetAppDomainInfoById(stackFrame.GetAppDomainId()))?.CorLib ??
        throw new InvalidOperationException($"No corlib in appdomain {stackFrame.GetAppDomainId()}");
      // The corlib module is passed along with the type, so the type can be resolved to the module
      // that holds it.
      var corTypeModule = CorMetadataUtil.GetCorTypeModule(corType, corLib.Module);
      var moduleMetadata = session.AppDomainsManager.GetOrCreateModuleInfo(corTypeModule).Metadata;
      // The token is read from the underlying type after unwrapping. A negative value means no
      // token and throws.
      var token = type.UnwrapUnderlyingType().MetadataToken;
      if (token < 0)
        throw new InvalidOperationException($"The type {type} has no token");

      return new TypeInfoForCompilation(moduleMetadata, token);
    }

    /// <summary>
    /// Returns the MoveNext function and IL offset for an async frame, or null when the frame isn't
    /// async or resolution fails. Failures are logged as errors.
    /// </summary>
    private (ICorDebugFunction corFunction, uint asyncStateMachineIp)? RetrieveModuleAndFunctionIfAsyncFrame(IStackFrame stackFrame)
    {
      if (stackFrame is not AsyncStackFrame<ICorFrame> asyncStackFrame)
        return null;
      var corModule = corAsyncMethodInfoProvider.RetrieveModuleForStateMachine(asyncStackFrame);
      if (corModule == null)
      {
        logger.Error("Unable to retrieve module for async state machine");
        return null;
      }

      var moveNextMethod = asyncStackFrame.AsyncAsyncStateMachine.GetMoveNextMethod();
      if (moveNextMethod == null)
      {
        logger.Error("Unable to retrieve a MoveNext method metadata");
        return null;
      }

      // The MoveNext metadata token is resolved inside the state machine's module, and a failed
      // HRESULT is asserted rather than turned into null.
      corModule.GetFunctionFromToken(moveNextMethod.MetadataToken, out var corFunction).AssertSucceeded("GetFunctionFromToken");
      return (corFunction, (uint)asyncStackFrame.Properties.ILOffset);
    }
  }
}
