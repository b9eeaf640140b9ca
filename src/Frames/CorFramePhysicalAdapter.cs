/*
 * Presents one stack frame to the evaluation layer: its method, generic arguments, this, arguments
 * and locals, each as a value reference. The method metadata and the split of the frame's generic
 * arguments are computed once, on first use. Arguments and locals carry the frame's generic
 * substitution so their types are concrete, and locals are filtered by the symbols in scope at the
 * current IP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Values;
using Debugger.Common;
using Mono.Debugging.Win32.Values.ValueReferences;

namespace Mono.Debugging.Win32.Frames
{
  public class CorFramePhysicalAdapter : IFramePhysicalAdapter
  {
    protected readonly IStackFrame<ICorFrame> myFrame;
    protected readonly IValueServicesFacade<ICorValue> myValueServices;
    protected readonly CorDebuggerSession mySession;
    /// <summary>
    /// Null when the frame's method has no metadata; the members below then return null or empty.
    /// </summary>
    private readonly Lazy<IMetadataMethod> myMethod;
    private readonly Lazy<(IList<IReifiedType> type, IList<IReifiedType> method)> myGenericArguments;

    public CorFramePhysicalAdapter(IStackFrame<ICorFrame> frame, IValueServicesFacade<ICorValue> valueServicesFacade, CorDebuggerSession session)
    {
      myFrame = frame;
      myValueServices = valueServicesFacade;
      mySession = session;
      myMethod = new Lazy<IMetadataMethod>(() => CorMetadataUtil.GetMetadataMethod(mySession, myFrame.Frame));
      myGenericArguments = new Lazy<(IList<IReifiedType>, IList<IReifiedType>)>(SplitGenericArguments);
    }

    public ICorDebugThread Thread => ((IThread<ICorThread>) myFrame.CallStack.Thread).Thread.CorDebugThread;

    /// <summary>
    /// Falls back to the thread's app domain when the frame has no function.
    /// </summary>
    public ICorDebugAppDomain AppDomain =>
      myFrame.Frame.GetFunctionSafe()?.GetModule().GetAssembly().GetAppDomain() ?? Thread.GetAppDomain();

    public IMetadataMethodLite Method => myMethod.Value is { } method ? new JetMetadataMethodLite(method) : null;

    public IList<IReifiedType> TypeGenericArguments => myGenericArguments.Value.type;

    public IList<IReifiedType> MethodGenericArguments => myGenericArguments.Value.method;

    public virtual IValueReference<ICorValue> GetThis()
    {
      var method = myMethod.Value;
      // Only instance methods in IL frames have a this.
      if (method == null || method.IsStatic || myFrame.Frame is not ICorIlFrame)
        return null;
      return new CorThisReference(myFrame, new JetMetadataTypeLite(method.DeclaringType.ToClassType()), myValueServices?.RoleFactory);
    }

    IValueReference IFramePhysicalAdapter.GetThis() => GetThis();

    public virtual IEnumerable<IValueReference> GetArguments()
    {
      if (myFrame.Frame is not ICorIlFrame || myMethod.Value is not { } method)
        return Enumerable.Empty<IValueReference>();
      var substitution = this.GetFrameSubstitution();
      // An instance method keeps this in slot 0, so its first parameter is slot 1; a static
      // method's parameter index is its slot.
      return method.Parameters.Select(p => new CorArgumentReference(myFrame, p, method.IsStatic ? p.Index : p.Index + 1,
        p.Type.SubstituteGenericArguments(substitution).ToLite(), myValueServices.RoleFactory)).ToArray();
    }

    public virtual IEnumerable<IValueReference> GetLocals()
    {
      if (myFrame.Frame is not ICorIlFrame ilFrame || myMethod.Value?.GetMethodBody() is not { } body)
        return Enumerable.Empty<IValueReference>();
      var function = ilFrame.GetFunction();
      var symbols = mySession.GetModuleSymbols(function.GetModule()).GetSymbolMethod(function, SymbolsSourceType.Default);
      // Locals in scope are those at the current IP, or at offset 0 when the IP can't be mapped.
      var symbolLocals = symbols?.GetLocals(ilFrame.GetIPAndMappingResultSafe()?.IP ?? 0);
      var substitution = this.GetFrameSubstitution();
      // With symbols, only IL locals with a symbol of the same index are listed, hiding locals the
      // symbols don't name; without symbols every IL local is listed.
      return body.LocalVariables
        .Select(v => (variable: v, symbol: symbolLocals?.FirstOrDefault(l => l.Index == v.Index)))
        .Where(x => symbolLocals == null || x.symbol != null)
        .Select(x => new CorLocalVariableReference(x.symbol, x.variable, substitution, x.variable.Index, myFrame, myValueServices.RoleFactory))
        .ToArray();
    }

    private (IList<IReifiedType>, IList<IReifiedType>) SplitGenericArguments()
    {
      // A frame without ICorDebugILFrame2 has no generic arguments.
      var all = (myFrame.Frame as ICorIlFrame2)?.EnumerateTypeParameters()
        .Select(t => (IReifiedType) new CorReifiedType(t, mySession)).ToList() ?? new List<IReifiedType>();
      // The last entries go to the method, the rest to the type: for Outer<T>.M<U, V> with entries
      // T, U, V, methodCount is 2, giving type [T] and method [U, V]. Min keeps the split in range
      // when fewer entries come back than the method declares.
      var methodCount = Math.Min(myMethod.Value?.TypeParameters.Length ?? 0, all.Count);
      return (all.Take(all.Count - methodCount).ToList(), all.Skip(all.Count - methodCount).ToList());
    }
  }

}

namespace Mono.Debugging.Win32
{
  public static class CorFramePhysicalAdapterEx
  {
    /// <summary>
    /// Throws InvalidCastException for any other adapter type.
    /// </summary>
    public static Frames.CorFramePhysicalAdapter AsCor(this IFramePhysicalAdapter adapter) => (Frames.CorFramePhysicalAdapter) adapter;
  }
}
