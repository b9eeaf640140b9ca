/*
 * Captures the value a call returned once a step out of it completes, and exposes it as a
 * read-only value reference parented to the caller's top frame. Record finds the call in the
 * caller's IL and resolves its method name, return type and call-site sequence point. It then
 * hands a CorReturnValueReference to the session's return value manager, which serves the value
 * exactly as it was captured.
 */
using System.Linq;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.Win32.TypeSystem;

namespace Mono.Debugging.Win32.Values
{
  // A value that a call returned, with the call it came from.
  public sealed class CorReturnValueReference(string methodQualifiedName, IManagedSequencePoint callSite, ICorValue value,
    IMetadataTypeLite declaredType, IStackFrame frame, IValueRoleFactory<ICorValue> roleFactory)
    : ReturnValueManager.ReturnValueReference(methodQualifiedName, callSite), IValueReference<ICorValue>
  {
    /// <summary>
    /// Keeps only the part after the last dot, so "Ns.Type.Run" gives "Run returned".
    /// </summary>
    public string DefaultName => methodQualifiedName.Split('.').Last() + " returned";
    public IMetadataTypeLite DeclaredType => declaredType;
    public ValueOriginKind OriginKind => ValueOriginKind.ReturnValue;
    public ValueFlags DefaultFlags => ValueFlags.IsReadOnly;
    public IStackFrame OriginatingFrame => frame;
    public bool IsWriteable => false;
    public IDebuggerHierarchyObject Parent => frame as IDebuggerHierarchyObject;
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => roleFactory.GetPrimaryRole(this, options);
    /// <summary>
    /// Always the value captured when the call returned; the fetch options are not used.
    /// </summary>
    public ICorValue GetValue(IValueFetchOptions options) => value;
    public void SetValue(ICorValue newValue, IValueFetchOptions options) => throw new System.NotSupportedException("A returned value is read-only");
  }

  public static class CorReturnValues
  {
    // After a step out of a call, the value it returned as the caller holds it. The runtime may report the caller's IP
    // approximately, at the start of the call's statement: the call that returned is the first from the IP on whose
    // return value the runtime gives.
    public static void Record(CorDebuggerSession session, ICorDebugThread thread, IStackFrame topFrame)
    {
      // Both an IL frame and ICorDebugILFrame3 are needed, since only the latter gives return
      // values by IL offset; without them nothing is recorded.
      if (thread.GetActiveFrame()?.QI<ICorDebugILFrame>() is not { } frame || frame.QI<ICorDebugILFrame3>() is not { } frame3)
        return;
      var ip = frame.GetIPAndMappingResult().IP;
      var function = frame.GetFunction();
      ICorDebugValue value = null;
      // Scans from the IP to the end of the method. The first call or callvirt with a token
      // operand for which the runtime yields a return value wins, and value holds that call's
      // result because evaluation stops there.
      var call = function.EnumerateILInstructions(ip, uint.MaxValue).FirstOrDefault(i =>
        i is { Code.Value: OpcodeValue.Call or OpcodeValue.CallVirt, Operand: MetadataToken } && frame3.GetReturnValueForILOffset((uint) i.Offset, out value) >= 0);
      if (call is not { Operand: MetadataToken token })
        return;
      // Without metadata the name and declared type stay null; without symbols the call site stays
      // null.
      var method = session.GetMetadataForModule(function.GetModule())?.GetMethodFromToken(token)?.Method;
      var symbols = session.GetModuleSymbols(function.GetModule())?.GetSymbolMethod(function, SymbolsSourceType.Default);
      session.ReturnValueManager.AddReturnValue(new CorReturnValueReference(
        method == null ? null : method.DeclaringType.FullName + "." + method.Name, symbols?.GetCurrentSequencePoint((uint) call.Offset),
        SimpleCorValue.Create(value), method?.ReturnType.ToLite(), topFrame, ((CorTypeUniverse) session.TypeUniverse).ValueServices.RoleFactory));
    }
  }
}
