/*
 * Reacts to hits on System.Diagnostics.Debugger.BreakForUserUnhandledException. OnCorLibLoaded
 * places a method breakpoint on that method whenever the core library loads, scoped to that
 * module's lifetime. TryHandleBreakpoint runs a chain of checks and returns NotApplicable for
 * anything other than this hook hit while the thread has an active exception. On a matching hit it
 * forwards a synthesized exception event to the exception events processor, but only when the
 * calling method carries DebuggerDisableUserUnhandledExceptionsAttribute, and that processor
 * decides whether to stop.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.ComInterop.Eventing;
using JetBrains.UI.Util;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.Breakpoints;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.RuntimeEventProcessing;
using Mono.Debugging.Win32.Steppers;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Exceptions
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class UserUnhandledBreakpointHandler : IBreakpointHandler, ICorLibLoadListener
  {
    private const string DEBUGGER_TYPE_NAME = "System.Diagnostics.Debugger";
    private const string BREAK_FOR_USER_UNHANDLED_EXCEPTION_METHOD_NAME = "BreakForUserUnhandledException";

    [Injected]
    public CorThreadsManager ThreadsManager { get; protected internal set; }
    
    [Injected]
    public CorBreakpointsManager BreakpointsManager { get; protected internal set; }

    [Injected]
    public CorAppDomainsManager AppDomainsManager { get; protected internal set; }

    [Injected]
    public CorExceptionEventsProcessor ExceptionEventsProcessor { get; protected internal set; }
    
    public HandleBreakpointResult TryHandleBreakpoint(ICorThread thread, ICorDebugBreakpoint breakpoint)
    {
      var functionBreakpoint = breakpoint.QueryInterfaceOrNull<ICorDebugFunctionBreakpoint>();
      if (functionBreakpoint is null)
      {
        ourLogger.Trace("Breakpoint is not a function breakpoint");
        return HandleBreakpointResult.NotApplicable;  
      }

      var module = functionBreakpoint.GetFunction().GetModule();
      var moduleInfo = AppDomainsManager.GetOrCreateModuleInfo(module);
      // Breakpoints outside the core library are rejected here, before the thread and
      // breakpoint-manager lookups.
      if (!moduleInfo.IsCorLib)
      {
        ourLogger.Trace("Breakpoint is not in CorLib");
        return HandleBreakpointResult.NotApplicable;
      }

      var corThread = ThreadsManager.GetThread(thread);

      var topFrame = corThread.CallStack.TopFrame;
      if (topFrame is null)
      {
        ourLogger.Trace("Top frame is null");
        return HandleBreakpointResult.NotApplicable;
      }
      
      if (corThread.ActiveException is null)
      {
        ourLogger.Trace("No active exception");
        return HandleBreakpointResult.NotApplicable;
      }

      // The match uses the type and method name of the breakpoint registered in OnCorLibLoaded; an
      // unknown breakpoint, or one that is not a MethodBreakpoint, gives null and is rejected.
      var methodBreakpoint = BreakpointsManager.GetBreakpoint(breakpoint) as MethodBreakpoint;
      if (!(methodBreakpoint?.ClrTypeName == DEBUGGER_TYPE_NAME &&
            methodBreakpoint.MethodName == BREAK_FOR_USER_UNHANDLED_EXCEPTION_METHOD_NAME))
      {
        ourLogger.Trace("Breakpoint is not related to user unhandled exception processing");
        return HandleBreakpointResult.NotApplicable;
      }

      var callerFrame = topFrame.CallerFrame;
      // Because the test is != true, a missing caller frame or missing method metadata counts as
      // no attribute, and the thread resumes instead of getting NotApplicable.
      if (callerFrame?.GetMetadataMethodLite()?.HasCustomAttribute("System.Diagnostics.DebuggerDisableUserUnhandledExceptionsAttribute") != true)
      {
        ourLogger.Trace("Caller frame is not marked with System.Diagnostics.DebuggerDisableUserUnhandledExceptionsAttribute attribute");
        return HandleBreakpointResult.ContinueExecution;
      }

      // Built as a catch-handler-found event for this thread, its app domain and the top frame,
      // flagged as raised inside BreakForUserUnhandledException.
      var corException = new CorException2EventArgs(thread.CorDebugThread.GetAppDomain(), thread.CorDebugThread, topFrame.CorFrame().GetCorDebugFrame(), 0, CorDebugExceptionCallbackType.DEBUG_EXCEPTION_CATCH_HANDLER_FOUND, 0);
      corException.IsInsideBreakForUserUnhandledException = true;
 
      ExceptionEventsProcessor.OnException2(corException);
      // Handled is returned only when the processor cleared Continue; otherwise execution resumes.
      if (!corException.Continue)
      {
        return HandleBreakpointResult.Handled;
      }

      return HandleBreakpointResult.ContinueExecution;
    }
    
    public void OnCorLibLoaded(CorModuleInfo moduleInfo)
    {
      // Both callbacks are no-ops; hits are recognized later by type and method name in
      // TryHandleBreakpoint.
      BreakpointsManager.AddMethodBreakpointForModule(
        moduleInfo.Lifetime,
        DEBUGGER_TYPE_NAME,
        BREAK_FOR_USER_UNHANDLED_EXCEPTION_METHOD_NAME,
        _ => {},
        (_, _, _) => { },
        moduleInfo);
    }

    private static readonly ILogger ourLogger = Logger.GetLogger<UserUnhandledBreakpointHandler>();
  }
}
