/*
 * Declares CorDebuggerType, a base type whose instances come only from subclasses. Two session
 * components are registered against it. CorDebuggingHelper pins a delegate object in the debuggee
 * while a helper call reads its method info by address. CorDebugPathConverter maps Razor symbol
 * URLs to full file paths through the session's Razor resolver.
 */
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Debugee;
using Mono.Debugging.Win32.Utils;
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Core;
using Debugger.Common.PathResolution;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.HeapView.Delegates;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace Mono.Debugging.Win32 {
  public class CorDebuggerType : DebuggerType {
    protected CorDebuggerType() { }
  }

  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "NA")]
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public partial class CorDebuggingHelper : DebuggingHelper<ICorValue> {
    private readonly CorDebuggerSession myDebuggerSession;

    public CorDebuggingHelper(CorDebuggerSession debuggerSession, ILogger logger) : base(logger) {
      myDebuggerSession = debuggerSession;
    }

    [NotNull]
    public ICorValue GetDelegateMethodInfo([NotNull] IStackFrame frame, [NotNull] CorDelegateObjectHeapValueRole heapRole) => MakeHelperCall(frame, (stackFrame, options, helper) => Pin(heapRole, address => helper.GetDelegateMethodInfo(address).Call(stackFrame, options)));

    /// <summary>
    /// The pinned handle is disposed by the using declaration only after func returns, so the
    /// object cannot move while func works with its address. A null handle returns default without
    /// calling func.
    /// </summary>
    private T Pin<T>([NotNull] CorObjectHeapRole heapRole, [NotNull] Func<long, T> func) {
      ThrowIfNotDotNet5OrHigher();

      var address = heapRole.HeapReference.ExactValueAddress;
      using var handleValue = ICorDebugProcessEx.GetObject(heapRole.HeapReference.Process, address).GetPinnedHandleValue();
      if (handleValue == null)
        return default;

      return func((long)address);
    }

    private void ThrowIfNotDotNet5OrHigher() {
      // Only a definite Yes passes; an unknown runtime version also throws.
      if (myDebuggerSession.DebugeeRuntime.IsDotNetCoreAtLeast(5) != TriState.Yes) {
        throw new InvalidOperationException("Pinning is supported starting with .NET 5");
      }
    }
  }

  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorDebugPathConverter : ISymbolToUserPathResolver {
    private readonly CorDebuggerSession mySession;

    public int Priority { get; } = 500;
    public JetBrains.Collections.Viewable.ISignal<Unit> Changed { get; } = new JetBrains.Collections.Viewable.Signal<Unit>();

    public CorDebugPathConverter(CorDebuggerSession session) {
      mySession = session;
    }

    /// <summary>
    /// Returns null for any URL that is not a Razor file. Razor URLs are resolved from their
    /// OriginUrl by the session's composite Razor resolver.
    /// </summary>
    public string TryResolve(Debugger.Common.ManagedSymbols.ISymbolUrl url) {
      if (!RazorPathResolverUtil.IsRazorFile(url))
        return null;
      
      return mySession.RazorPathResolverManager.CompositeResolver.ResolveFileFullPath(url.OriginUrl);
    }
  }
}
