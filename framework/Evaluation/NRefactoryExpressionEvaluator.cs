/*
 * Evaluates a C# expression typed by the user against a paused stack frame. Roslyn parses the
 * text, and a recursive walk over the syntax tree turns each node into a debuggee value. Names
 * resolve to locals, then arguments, then members of this. Member reads go through the value's
 * roles, and calls go to the runtime invocator. Operands of unary minus and binary operators are
 * read as primitives or strings and combined by ClrArithmetic, then wrapped back into a debuggee
 * value. Only literals whose token carries a value are matched; every failure surfaces as an
 * EvaluatorException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.ArithmeticHandling;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.RuntimeInvocation;
using Mono.Debugging.Evaluation.TypeResolution;

namespace Mono.Debugging.Evaluation
{
  public abstract class NRefactoryExpressionEvaluator<TValue> where TValue : class
  {
    protected readonly ILogger Logger;
    protected readonly IEvaluatorTypeResolver TypeResolver;
    protected readonly IValueServicesFacade<TValue> ValueServices;
    protected readonly IImportedNamespacesProvider ImportedNamespacesProvider;
    protected readonly IDebuggerMethodResolver MethodResolver;
    protected readonly IRuntimeInvocator<TValue> RuntimeInvocator;
    protected readonly IRoslynReferencesProvider RoslynReferencesProvider;

    protected NRefactoryExpressionEvaluator(ILogger logger, IEvaluatorTypeResolver typeResolver,
      IValueServicesFacade<TValue> valueServices, IImportedNamespacesProvider importedNamespacesProvider,
      IDebuggerMethodResolver methodResolver, IRuntimeInvocator<TValue> runtimeInvocator,
      IRoslynReferencesProvider roslynReferencesProvider)
    {
      Logger = logger;
      TypeResolver = typeResolver;
      ValueServices = valueServices;
      ImportedNamespacesProvider = importedNamespacesProvider;
      MethodResolver = methodResolver;
      RuntimeInvocator = runtimeInvocator;
      RoslynReferencesProvider = roslynReferencesProvider;
    }

    /// <summary>
    /// Any parse diagnostic stops evaluation before a debuggee value is read, with the first
    /// diagnostic as the message. The options object must also be an IValueFetchOptions, as it is
    /// cast to one.
    /// </summary>
    public virtual TValue Evaluate(IStackFrame frame, string expression, IEvaluationOptions options)
    {
      var parsed = SyntaxFactory.ParseExpression(expression);
      foreach (var diagnostic in parsed.GetDiagnostics())
        throw new EvaluatorException(diagnostic.ToString());
      return Evaluate(parsed, frame, (IValueFetchOptions) options);
    }

    // The tree is evaluated over the frame's values: literals, names (locals, arguments, members of this), this, members,
    // calls, and unary minus, arithmetic and comparison over primitives.
    private TValue Evaluate(ExpressionSyntax e, IStackFrame frame, IValueFetchOptions options) => e switch
    {
      ParenthesizedExpressionSyntax p => Evaluate(p.Expression, frame, options),
      LiteralExpressionSyntax { Token.Value: { } literal } => ValueServices.ValueFactory.CreatePrimitive(frame, literal),
      ThisExpressionSyntax => This(frame, options) ?? throw new EvaluatorException("'this' is not available in a static method"),
      IdentifierNameSyntax name => Name(name.Identifier.Text, frame, options),
      MemberAccessExpressionSyntax member => Member(Evaluate(member.Expression, frame, options), member.Name.Identifier.Text, frame, options),
      InvocationExpressionSyntax call => Invoke(call, frame, options),
      PrefixUnaryExpressionSyntax { OperatorToken.Text: "-" } minus => Operate("-", 0, Primitive(Evaluate(minus.Operand, frame, options), frame, options), frame),
      BinaryExpressionSyntax binary => Operate(binary.OperatorToken.Text, Primitive(Evaluate(binary.Left, frame, options), frame, options),
        Primitive(Evaluate(binary.Right, frame, options), frame, options), frame),
      _ => throw new EvaluatorException($"{e.Kind()} is not supported: {e}"),
    };

    /// <summary>
    /// Both operands are already read before this runs, for every operator including &amp;&amp; and
    /// ||. Unary minus arrives as 0 - x, so -5 gives int -5 and -2.5 gives double -2.5.
    /// </summary>
    private TValue Operate(string op, object left, object right, IStackFrame frame) =>
      ValueServices.ValueFactory.CreatePrimitive(frame, ClrArithmetic.Instance.Binary(op, left, right));

    /// <summary>
    /// Null when the frame has no this, as in a static method, or when the this reference is not an
    /// IValueReference of this value type.
    /// </summary>
    private TValue This(IStackFrame frame, IValueFetchOptions options) =>
      (((IStackFrameInternal) frame).PhysicalAdapter.GetThis() as IValueReference<TValue>)?.GetValue(options);

    private TValue Name(string name, IStackFrame frame, IValueFetchOptions options)
    {
      var adapter = ((IStackFrameInternal) frame).PhysicalAdapter;
      // Locals are searched before arguments, so a local hides an argument of the same name, and
      // the first match by name wins.
      if (adapter.GetLocals().Concat(adapter.GetArguments()).FirstOrDefault(r => r.DefaultName == name) is IValueReference<TValue> variable)
        return variable.GetValue(options);
      // Falls back to a member of this, so 'count' is read as this.count; without this, the name
      // is unknown.
      return This(frame, options) is { } self ? Member(self, name, frame, options)
        : throw new EvaluatorException($"The name '{name}' does not exist in the current context");
    }

    private IValueRole Role(TValue value, IStackFrame frame, IValueFetchOptions options) =>
      ValueServices.RoleFactory.GetPrimaryRole(new Holder(value, frame), options);

    private TValue Member(TValue target, string name, IStackFrame frame, IValueFetchOptions options)
    {
      var primary = Role(target, frame, options);
      // A string's role is viewed as an object, so members such as Length can be read.
      var role = (primary is IStringValueRole text ? text.AsObject() : primary) as IObjectValueRole<TValue> ?? throw new EvaluatorException($"'{name}' is not a member of a value without members");
      // Fields are searched before properties, so a field of that name wins.
      var member = role.GetInstanceFieldReferences(true).FirstOrDefault(f => f.DefaultName == name) ?? role.GetInstancePropertyReference(name, true);
      return (member ?? throw new EvaluatorException($"'{role.Type}' does not contain a definition for '{name}'")).GetValue(options);
    }

    /// <summary>
    /// A null reference becomes null, which ClrArithmetic treats in its string arm, so null == null
    /// gives true.
    /// </summary>
    private object Primitive(TValue value, IStackFrame frame, IValueFetchOptions options) => Role(value, frame, options) switch
    {
      IPrimitiveValueRole primitive => primitive.GetPrimitive(),
      IStringValueRole text => text.GetString(),
      INullValueRole => null,
      _ => throw new EvaluatorException("Only primitive values and strings can be operands"),
    };

    // A call of a method of this or of the frame's type, of a value, or of a named type.
    private TValue Invoke(InvocationExpressionSyntax call, IStackFrame frame, IValueFetchOptions options)
    {
      // Arguments are evaluated left to right before the target is resolved. A bare name calls on
      // this, which is null in a static frame. An owner that fails to evaluate is taken as a type
      // name, so Math.Max(1, 2) asks for Max on 'Math' with a null instance.
      var arguments = call.ArgumentList.Arguments.Select(a => Evaluate(a.Expression, frame, options)).ToArray();
      (TValue instance, string typeName, string method) = call.Expression switch
      {
        IdentifierNameSyntax name => (This(frame, options), null, name.Identifier.Text),
        MemberAccessExpressionSyntax { Expression: var owner } member =>
          TryValue(owner, frame, options) is { } value ? (value, null, member.Name.Identifier.Text) : ((TValue) null, owner.ToString(), member.Name.Identifier.Text),
        _ => throw new EvaluatorException($"Cannot call {call.Expression}"),
      };
      // A null result from the invocator means no matching method was found.
      return RuntimeInvocator.TryInvoke(frame, instance, typeName, method, arguments, options) ??
             throw new EvaluatorException($"No method '{method}' taking {arguments.Length} arguments");
    }

    private TValue TryValue(ExpressionSyntax e, IStackFrame frame, IValueFetchOptions options)
    {
      // Only failing plain or dotted names are turned into null, so they can be retried as type
      // names; other expressions rethrow.
      try { return Evaluate(e, frame, options); }
      catch (EvaluatorException) when (e is IdentifierNameSyntax or MemberAccessExpressionSyntax) { return null; }
    }

    // A value computed here, as a reference its roles can be read from.
    private sealed class Holder(TValue value, IStackFrame frame) : IValueReference<TValue>, IDebuggerHierarchyObject
    {
      public string DefaultName => "value";
      public IMetadataTypeLite DeclaredType => null;
      public ValueOriginKind OriginKind => ValueOriginKind.Synthetic;
      /// <summary>
      /// Read-only, in line with SetValue, which always throws.
      /// </summary>
      public ValueFlags DefaultFlags => ValueFlags.IsReadOnly;
      public IStackFrame OriginatingFrame => frame;
      public IValueRole GetPrimaryRole(IValueFetchOptions options) => null;
      public TValue GetValue(IValueFetchOptions options) => value;
      public void SetValue(TValue newValue, IValueFetchOptions options) => throw new NotSupportedException("A computed value is read-only");
    }
  }

  public class EvaluatorException(string message, Exception inner = null) : Exception(message, inner);

  /// <summary>
  /// The message names only the exception type.
  /// </summary>
  public class EvaluatorExceptionThrownException<TValue>(TValue exception, string exceptionTypeName)
    : EvaluatorException($"Exception of type '{exceptionTypeName}' was thrown")
  {
  }
}

namespace Mono.Debugging.Evaluation.TypeResolution
{
  public interface IEvaluatorTypeResolver;

  public interface IDebuggerMethodResolver;

  [DebuggerSessionComponent]
  public class EvaluatorTypeResolver : IEvaluatorTypeResolver;

  [DebuggerSessionComponent]
  public class DebuggerMethodResolver : IDebuggerMethodResolver;
}

namespace Mono.Debugging.Evaluation.RuntimeInvocation
{
  public interface IRuntimeInvocator<TValue>
  {
    // Calls the method of the instance's type, else of the named type, else of the frame's type; null when there is none.
    TValue TryInvoke(IStackFrame frame, TValue instance, string typeName, string method, TValue[] arguments, IValueFetchOptions options);
  }
}

namespace Mono.Debugging.Evaluation.RuntimeHandlesManager
{
  /// <summary>
  /// Base for storing debuggee values per frame: derived classes add a value, optionally under an
  /// id, and remove values by index.
  /// </summary>
  public abstract class RuntimeValuesStorage<TValue>
  {
    protected readonly ILogger Logger;

    protected RuntimeValuesStorage(ILogger logger) => Logger = logger;

    protected abstract bool TryAddByIdInternal(IStackFrame stackFrame, TValue value, string id = null);

    protected abstract void RemoveValue(IStackFrame stackFrame, int index);
  }
}

namespace Mono.Debugging.Evaluation.NewGen
{
  public interface IInterpretableCall
  {
    /// <summary>
    /// mayChangeState tells the implementation whether it may do work that alters the debuggee.
    /// </summary>
    JetBrains.Debugger.CorApi.ComInterop.ICorDebugValue Interpret(IStackFrame frame, Client.Values.Render.IValueFetchOptions options, bool mayChangeState);
  }
}
