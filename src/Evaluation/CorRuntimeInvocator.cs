/*
 * Turns a method call requested by the expression evaluator into a CorFunctionCall and runs it in
 * the debuggee. The target type comes from the instance's exact type, from a type found by name,
 * or from the current frame's own class. Candidates come from that type's metadata and are ranked
 * by how well their parameter types match the arguments. When no method fits, the result is null
 * instead of an exception.
 */
using System;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.Evaluation.RuntimeInvocation;
using Mono.Debugging.Win32.CallStacks;
using Mono.Debugging.Win32.CorMethodCalls;

namespace Mono.Debugging.Win32.Evaluation
{
  // Finds the called method by name, argument count and, among overloads, argument types, and calls it through RuntimeInvoke; a generic method's type
  // arguments are the exact types of the arguments given for its type parameters.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeInvocator(CorDebuggerSession session, IRuntimeMetadataTools<IMetadataMethod> metadataTools)
    : IRuntimeInvocator<ICorValue>
  {
    public ICorValue TryInvoke(IStackFrame frame, ICorValue instance, string typeName, string methodName, ICorValue[] arguments,
      IValueFetchOptions options)
    {
      // With no instance and no type name, the class of the frame's function is used as a
      // non-generic type.
      var type = instance != null ? Dereference(instance.Value).GetExactType()
        : typeName != null ? FindType(frame, typeName)
        : GetClass(frame.GetFunction()).GetParameterizedType(CorElementType.ELEMENT_TYPE_CLASS, []);
      var typeInfo = (CorMetadataUtil.GetMetadataType(type, session) as IMetadataClassType)?.Type;
      // Overloads whose parameter types are the arguments' exact types come first.
      var argumentTypes = arguments.Select(a => CorMetadataUtil.GetMetadataType(a.Value.GetExactType(), session)?.FullName).ToArray();
      // Ranks candidates by how many parameter type names differ from the arguments' types. For
      // example, int and string arguments score 0 against (int, string) and 1 against (int,
      // object), so the first comes first. OrderBy is stable, so ties keep metadata order.
      var methods = typeInfo?.GetMethods().Where(m => m.Name == methodName && m.Parameters.Length == arguments.Length)
        .OrderBy(m => m.Parameters.Where((p, i) => p.Type.FullName != argumentTypes[i]).Count()).ToList();
      // With an instance, the best instance method wins. Without one, or when no instance method
      // fits, the best static method is used.
      var method = methods?.FirstOrDefault(m => !m.IsStatic && instance != null) ?? methods?.FirstOrDefault(m => m.IsStatic);
      if (method == null)
        return null;
      // Each method type parameter takes the exact type of the argument whose parameter is
      // declared as that type parameter. For example, M<T>(T x) called with an int binds T to int.
      var methodTypeArguments = method.TypeParameters.Select(parameter => arguments[Array.FindIndex(method.Parameters,
        p => p.Type is IMetadataTypeParameterReferenceType reference && reference.TypeParameter.Name == parameter.Name)].Value.GetExactType());
      // For instance methods the instance is prepended as the this argument.
      var values = (method.IsStatic ? arguments : arguments.Prepend(instance)).Select(v => v.Value).ToArray();
      var call = new CorFunctionCall(session, type.GetClass().GetModule().GetFunctionFromToken(method.Token.Value),
        type.TypeParameters(false).Concat(methodTypeArguments).ToArray(), values, frame.CallStack.Thread, options, frame.CreateEval());
      return SimpleCorValue.Create(session.RuntimeInvoke(frame, call, options));
    }

    private static ICorDebugClass GetClass(ICorDebugFunction function)
    {
      function.GetClass(out var cls);
      return cls;
    }

    private static ICorDebugValue Dereference(ICorDebugValue value)
    {
      // Stops at a null reference (value 0) instead of dereferencing it, then unboxes.
      while (value.QI<ICorDebugReferenceValue>() is { } reference && reference.GetValue() != 0)
        value = reference.Dereference();
      return value.Unwrap();
    }

    // A type by its full name, else in the namespace of the frame's type or an enclosing one, else in one the frame imports.
    private ICorDebugType FindType(IStackFrame frame, string name)
    {
      // For example, a frame in namespace A.B looking up X tries A.B.X, then A.X, then X under
      // each imported namespace, and finally X alone.
      var path = metadataTools.GetCurrentMetadataMethod(frame)?.DeclaringType.NamespaceName.Split('.') ?? [];
      var scopes = Enumerable.Range(1, path.Length).Reverse().Select(n => string.Join(".", path.Take(n)))
        .Concat(metadataTools.GetAvailableImports(frame).Select(i => i.TargetNamespace).Where(n => n != null));
      // Indexes every type in the frame's app domain by full name; the first module holding a
      // match wins.
      var types = (
        from info in session.AppDomainsManager.GetAppDomainInfoById(frame.GetAppDomainId()).GetAllModules()
        from candidate in info.Metadata.MetadataAssembly.GetTypes()
        select (info.Module, candidate)).ToLookup(p => p.candidate.FullyQualifiedName);
      var (module, type) = scopes.Select(s => s + "." + name).Append(name).SelectMany(n => types[n]).FirstOrDefault();
      if (module == null)
        throw new EvaluatorException($"The name '{name}' does not exist in the current context");
      module.GetClassFromToken(type.Token.Value, out var cls);
      // The type is built without type arguments, as a value type or a class according to its
      // metadata.
      return cls.GetParameterizedType(type.IsValueType ? CorElementType.ELEMENT_TYPE_VALUETYPE : CorElementType.ELEMENT_TYPE_CLASS, []);
    }
  }
}
