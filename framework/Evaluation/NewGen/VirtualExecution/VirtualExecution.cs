/*
 * Support for running IL in an interpreter rather than in the debuggee: records of the method to
 * run, interpreter contexts, exception types, and frames that say where each argument comes from.
 * InterpretUtils runs a call through the interpreter and reports whether it succeeded.
 * ClrArithmetic does the operator math that the expression evaluator uses. Small helpers build
 * generic substitutions and stack trace strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation.NewGen;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackValueOrigins;

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution
{
  public interface IILCodeExecutor<TValue>
  {
  }

  /// <summary>
  /// Holds the method, its body, optional extra assembly bytes and a loader; TypeExecutionData adds
  /// the object the code runs on.
  /// </summary>
  public abstract class ExecutionDataBase(IMetadataMethod method, IMethodBody methodBody, byte[] additionalAssemblyToLoad,
    object metadataLoader)
  {
    public IMetadataMethod Method { get; } = method;
    public IMethodBody MethodBody { get; } = methodBody;
    public byte[] AdditionalAssemblyToLoad { get; } = additionalAssemblyToLoad;
    public object MetadataLoader { get; } = metadataLoader;
  }

  public class MethodExecutionData(IMetadataMethod method, IMethodBody methodBody, byte[] additionalAssemblyToLoad,
    object metadataLoader) : ExecutionDataBase(method, methodBody, additionalAssemblyToLoad, metadataLoader);

  public class TypeExecutionData<TValue>(TValue thisObject, IMetadataMethod method, IMethodBody methodBody,
    byte[] additionalAssemblyToLoad, object metadataLoader)
    : ExecutionDataBase(method, methodBody, additionalAssemblyToLoad, metadataLoader)
  {
    public TValue ThisObject { get; } = thisObject;
  }

  public interface IInterpreterValue
  {
  }

  public interface IInterpreterContext
  {
    IValueFetchOptions Options { get; }
  }

  public interface IInterpreterContext<TValue> : IInterpreterContext
  {
    IInterpreterValue WrapRealValue(TValue value, IMetadataType type);
  }

  public class InterpreterException(string message) : Exception(message);

  /// <summary>
  /// A subtype that TryInterpret lets reach the caller instead of turning it into a failed attempt.
  /// </summary>
  public class ExpectedInterpreterException(string message) : InterpreterException(message);

  public static class InterpreterErrors
  {
    public static InterpreterException InvalidStateError(string message) => new(message);
  }

  // A call is interpreted first where that changes nothing in the debuggee; when evals are refused, also where it does.
  public static class InterpretUtils
  {
    public static bool TryInterpreterNoChangeState(IStackFrame frame, ICorDebugAppDomain appDomain, IInterpretableCall call,
      IValueFetchOptions options, ILogger logger, out ICorDebugValue value) => TryInterpret(frame, call, options, false, logger, out value);

    public static bool TryInterpretNoRuntimeInvokes(IStackFrame frame, ICorDebugAppDomain appDomain, IInterpretableCall call,
      IValueFetchOptions options, ILogger logger, out ICorDebugValue value) => TryInterpret(frame, call, options, true, logger, out value);

    /// <summary>
    /// Returns true with the value on success. Any other InterpreterException is traced and gives
    /// false with a null value. ExpectedInterpreterException and all non-interpreter exceptions
    /// propagate.
    /// </summary>
    private static bool TryInterpret(IStackFrame frame, IInterpretableCall call, IValueFetchOptions options, bool mayChangeState,
      ILogger logger, out ICorDebugValue value)
    {
      try
      {
        value = call.Interpret(frame, options, mayChangeState);
        return true;
      }
      catch (InterpreterException e) when (e is not ExpectedInterpreterException)
      {
        logger.Trace("Not interpreted: " + e.Message);
        value = null;
        return false;
      }
    }
  }

  [DebuggerSessionComponent]
  public class SyntheticVariableManager<TValue>;

  public static class MethodResolutionUtil
  {
    /// <summary>
    /// Maps the declaring type's parameters, then the method's, to the given arguments. For
    /// List&lt;T&gt;.ConvertAll&lt;TOutput&gt; with [int] and [string], this gives T→int and
    /// TOutput→string.
    /// </summary>
    public static Dictionary<IMetadataTypeParameter, IMetadataType> GetSubstitutionsByMethod(IMetadataMethod method,
      IMetadataType[] typeArguments, IMetadataType[] methodArguments)
    {
      var result = new Dictionary<IMetadataTypeParameter, IMetadataType>();
      void Add(IMetadataTypeParameter[] parameters, IMetadataType[] arguments)
      {
        // Pairs up only to the shorter array, so extra parameters or arguments are ignored, and a
        // null argument leaves its parameter unmapped.
        for (var i = 0; i < Math.Min(parameters.Length, arguments.Length); i++)
          if (arguments[i] != null)
            result[parameters[i]] = arguments[i];
      }

      Add(method.DeclaringType.TypeParameters, typeArguments);
      Add(method.TypeParameters, methodArguments);
      return result;
    }
  }

  public static class ResourcesProvider
  {
    private static readonly Dictionary<string, string> ourStrings = new()
    {
      ["Word_At"] = "at",
      ["StackTrace_InFileLineNumber"] = "in {0}:line {1}",
      ["Exception_EndStackTraceFromPreviousThrow"] = "--- End of stack trace from previous location ---",
    };

    /// <summary>
    /// An unknown key is returned as itself, e.g. "Word_At" gives "at" and "Missing" gives
    /// "Missing".
    /// </summary>
    public static string GetResourceString(string key) => ourStrings.TryGetValue(key, out var s) ? s : key;
  }
}

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution.StaticMembersHolder
{
  public class StaticMembersHolder
  {
    /// <summary>
    /// The context is not used; each call makes a new holder.
    /// </summary>
    public static StaticMembersHolder Create<TValue>(IInterpreterContext<TValue> context) => new();
  }
}

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution.ArithmeticHandling
{
  // The CLR's binary operations on primitives (strings for + and equality), with C#'s promotions: double, else long, else int.
  public sealed class ClrArithmetic
  {
    public static readonly ClrArithmetic Instance = new();

    /// <summary>
    /// Arms are tried in order. A string or a null left operand uses the string arm, so "a" + 1
    /// gives "a1" and null + 5 gives "5". 1 + 2.5 gives double 3.5, 3L * 2 gives long 6, and
    /// (byte)7 / 2 gives int 3. A ulong above long.MaxValue makes Convert.ToInt64 throw
    /// OverflowException.
    /// </summary>
    public object Binary(string op, object a, object b) => (a, b) switch
    {
      (string or null, _) or (_, string) => op switch { "+" => $"{a}{b}", "==" => Equals(a, b), "!=" => !Equals(a, b), _ => Fail(op, a, b) },
      (bool x, bool y) => op switch { "==" => x == y, "!=" => x != y, "&" or "&&" => x & y, "|" or "||" => x | y, _ => Fail(op, a, b) },
      (double or float, _) or (_, double or float) => Apply(Convert.ToDouble(a), Convert.ToDouble(b), op),
      (long or ulong, _) or (_, long or ulong) => Apply(Convert.ToInt64(a), Convert.ToInt64(b), op),
      _ => Apply(Convert.ToInt32(a), Convert.ToInt32(b), op),
    };

    /// <summary>
    /// Comparisons return a boxed bool. Integer division by zero throws DivideByZeroException,
    /// while double division gives infinity or NaN.
    /// </summary>
    private static object Apply<T>(T x, T y, string op) where T : System.Numerics.INumber<T> => op switch
    {
      "+" => x + y, "-" => x - y, "*" => x * y, "/" => x / y, "%" => x % y,
      "==" => x == y, "!=" => x != y, "<" => x < y, ">" => x > y, "<=" => x <= y, ">=" => x >= y,
      _ => Fail(op, x, y),
    };

    /// <summary>
    /// Typed as returning object so it fits the switch arms, but it always throws.
    /// </summary>
    private static object Fail(string op, object a, object b) => throw new EvaluatorException($"Operator '{op}' cannot be applied to {a} and {b}");
  }
}

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackValueOrigins
{
  // An argument of the code run: by default the paused frame's argument of that index, read when the code runs.
  public class ArgStackValueOrigin(int index, IMetadataType type)
  {
    public int Index { get; } = index;
    public IMetadataType Type { get; } = type;
  }

  public class RealArgStackValueOrigin(int index, IMetadataType type, IInterpreterValue value) : ArgStackValueOrigin(index, type)
  {
    public IInterpreterValue Value { get; } = value;
  }
}

namespace Mono.Debugging.Evaluation.NewGen.VirtualExecution.InterpreterStackFrames
{
  public abstract class ILInterpreterStackFrame<TValue>(IInterpreterContext<TValue> context, IMetadataMethod method, IMethodBody methodBody)
  {
    public IInterpreterContext<TValue> InterpreterContext { get; } = context;
    public IMetadataMethod MetadataMethod { get; } = method;
    public IMethodBody MethodBody { get; } = methodBody;

    protected abstract Dictionary<IMetadataTypeParameter, IMetadataType> GetSubstitutionsInternal();

    public ArgStackValueOrigin GetArgStackValue(int i) => CreateArgStackValue(i);

    /// <summary>
    /// Argument 0 of an instance method is this, typed as the declaring class, so the parameters
    /// shift by one. For an instance Foo(int a), argument 1 is int; for a static Foo(int a),
    /// argument 0 is int.
    /// </summary>
    protected virtual ArgStackValueOrigin CreateArgStackValue(int i) =>
      new(i, MetadataMethod.IsStatic ? MetadataMethod.Parameters[i].Type
        : i == 0 ? MetadataMethod.DeclaringType.ToClassType() : MetadataMethod.Parameters[i - 1].Type);
  }

  public abstract class ILInterpreterRealStackFrame<TValue>(IInterpreterContext<TValue> context, IMetadataMethod method, IMethodBody methodBody)
    : ILInterpreterStackFrame<TValue>(context, method, methodBody);

  public class TypeContextRealILInterpreterStackFrame<TValue>(TValue thisObject, IMetadataMethod method, IMethodBody methodBody,
    IInterpreterContext<TValue> context) : ILInterpreterRealStackFrame<TValue>(context, method, methodBody)
  {
    public TValue ThisObject { get; } = thisObject;

    /// <summary>
    /// No generic substitutions are made in a type context.
    /// </summary>
    protected override Dictionary<IMetadataTypeParameter, IMetadataType> GetSubstitutionsInternal() => new();

    // The code's first argument is the object.
    protected override ArgStackValueOrigin CreateArgStackValue(int i) => base.CreateArgStackValue(i) is var origin && i == 0
      ? new RealArgStackValueOrigin(0, origin.Type, InterpreterContext.WrapRealValue(ThisObject, origin.Type))
      : origin;
  }
}
