/*
 * Gives the back end corelib's Task type for one app domain, plus a way to call a one-argument
 * Task method on a task value through a function evaluation. GetTaskType looks up Task or Task`1
 * in the domain's corelib metadata, closes the generic type over the given result type and reifies
 * it in the type universe. A call finds the method by name with exactly one parameter, creates a
 * boolean argument with the frame's evaluator, and runs the call through the session's runtime
 * invoke.
 */
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.TypeSystem.KnownTypes;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorMethodCalls;

namespace Mono.Debugging.Win32.TypeSystem
{
  // Corelib types that the back end calls into, per app domain.
  public class CorKnownTypes(CorTypeUniverse universe, CorDebuggerSession session) : IKnownTypes
  {
    /// <summary>
    /// Creates a new domain view on each call; nothing is cached here.
    /// </summary>
    public IDomainKnownTypes ForDomain(ulong appDomainId) => new DomainKnownTypes(universe, session, appDomainId);

    private class DomainKnownTypes(CorTypeUniverse universe, CorDebuggerSession session, ulong appDomainId) : IDomainKnownTypes
    {
      public ITaskKnownType GetTaskType(IMetadataTypeLite resultType)
      {
        var corLib = session.AppDomainsManager.GetAppDomainInfoById(appDomainId)?.CorLib?.Metadata?.MetadataAssembly;
        // No result type picks the non-generic Task and any result type picks Task`1. A missing
        // app domain, corelib or metadata also ends in the InvalidOperationException.
        var info = corLib?.GetTypeInfoFromQualifiedName(resultType == null ? "System.Threading.Tasks.Task" : "System.Threading.Tasks.Task`1")
                   ?? throw new System.InvalidOperationException("No Task type in corelib");
        // A result type must be a JetMetadataTypeLite; its metadata type becomes Task`1's
        // argument, so a result type of int gives Task<int>.
        var type = resultType == null
          ? MetadataTypeFactory.CreateClassType(info)
          : MetadataTypeFactory.CreateClassType(info, ((JetMetadataTypeLite) resultType).MetadataType);
        return new CorTaskKnownType((CorReifiedType) universe.GetReifiedType(appDomainId, new JetMetadataTypeLite(type)), info, session);
      }
    }
  }

  public class CorTaskKnownType(CorReifiedType reifiedType, IMetadataTypeInfo typeInfo, CorDebuggerSession session)
    : KnownTypeBase<ICorValue>(reifiedType), ITaskKnownType
  {
    public ITaskInstance Instance(IStackFrame frame, IEvaluationOptions options, object value) => new TaskInstance(this, (ICorValue) value);

    private class TaskInstance(CorTaskKnownType type, ICorValue task) : ITaskInstance
    {
      public IKnownCall SetNotificationForWaitCompletion(bool enabled) => new KnownCall(type, task, "SetNotificationForWaitCompletion", enabled);
    }

    private class KnownCall(CorTaskKnownType type, ICorValue thisValue, string methodName, bool argument) : IKnownCall
    {
      public object Call(IStackFrame frame, IEvaluationOptions options)
      {
        // Takes the first method with that name and one parameter, and throws when there is none.
        var method = type.TypeInfo.GetMethods().First(m => m.Name == methodName && m.Parameters.Length == 1);
        var corType = reifiedType.CorType;
        var function = corType.GetClass().GetModule().GetFunctionFromToken(method.Token.Value);
        var eval = frame.CreateEval();
        HResultsEx.AssertSucceeded(eval.CreateValue(CorElementType.ELEMENT_TYPE_BOOLEAN, null, out var argumentValue), "eval.CreateValue(ELEMENT_TYPE_BOOLEAN)");
        // The boolean is written as one byte: 1 for true, 0 for false.
        argumentValue.QI<ICorDebugGenericValue>().SetValue(new[] { (byte) (argument ? 1 : 0) });
        var fetchOptions = (IValueFetchOptions) options;
        // The reified type's generic arguments are passed so that Task`1 methods get their
        // instantiation. The task is the this argument and the boolean is the only other argument.
        var call = new CorFunctionCall(type.Session, function, corType.TypeParameters(false), new[] { thisValue.Value, argumentValue },
          frame.CallStack.Thread, fetchOptions, eval);
        return type.Session.RuntimeInvoke(frame, call, fetchOptions);
      }

      /// <summary>
      /// Reads the reified type afresh on each use.
      /// </summary>
      private CorReifiedType reifiedType => (CorReifiedType) type.ReifiedType;
    }

    internal IMetadataTypeInfo TypeInfo { get; } = typeInfo;
    internal CorDebuggerSession Session { get; } = session;
  }
}
