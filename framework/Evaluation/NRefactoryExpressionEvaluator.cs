using System;
using System.Collections.Generic;
using JetBrains.Util;
using Microsoft.CodeAnalysis.CSharp;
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

    public virtual TValue Evaluate(IStackFrame frame, string expression, IEvaluationOptions options)
    {
      var parsed = SyntaxFactory.ParseExpression(expression);
      foreach (var diagnostic in parsed.GetDiagnostics())
        throw new EvaluatorException(diagnostic.ToString());
      throw new NotImplementedException("Expression evaluation is not implemented yet");
    }
  }

  public class EvaluatorException(string message, Exception inner = null) : Exception(message, inner);

  public class EvaluatorExceptionThrownException<TValue>(TValue exception, string exceptionTypeName)
    : EvaluatorException($"Exception of type '{exceptionTypeName}' was thrown")
  {
    public TValue Exception { get; } = exception;
    public string ExceptionTypeName { get; } = exceptionTypeName;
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
  public interface IRuntimeInvocator<TValue>;

  [DebuggerSessionComponent]
  public class RuntimeInvocator<TValue> : IRuntimeInvocator<TValue>;
}

namespace Mono.Debugging.Evaluation.RuntimeHandlesManager
{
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
  public interface IInterpretableCall;
}

namespace Mono.Debugging.Evaluation.TreeVisitor {}
namespace Mono.Debugging.Evaluation.NewGen.DotNetCore {}
namespace Mono.Debugging.Evaluation.NewGen.Utils {}
