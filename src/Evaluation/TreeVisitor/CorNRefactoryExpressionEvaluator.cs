/*
 * Specializes the shared NRefactory expression evaluator for ICorValue and marks it as a session
 * component for the Cor debugger type; it adds no behavior of its own.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Evaluation.NewGen.Compilation;
using Mono.Debugging.Evaluation.RuntimeInvocation;
using Mono.Debugging.Evaluation.TreeVisitor;
using Mono.Debugging.Evaluation.TypeResolution;

namespace Mono.Debugging.Win32.Evaluation.TreeVisitor
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorNRefactoryExpressionEvaluator : NRefactoryExpressionEvaluator<ICorValue>
  {
    /// <summary>
    /// Each dependency is passed unchanged to the base constructor, so all evaluation logic stays
    /// in the base class.
    /// </summary>
    public CorNRefactoryExpressionEvaluator(ILogger logger, IEvaluatorTypeResolver typeResolver, IValueServicesFacade<ICorValue> facade, IImportedNamespacesProvider importedNamespacesProvider, IDebuggerMethodResolver methodResolver, IRuntimeInvocator<ICorValue> runtimeInvocator, IRoslynReferencesProvider roslynReferencesProvider) : base(logger, typeResolver, facade, importedNamespacesProvider, methodResolver, runtimeInvocator, roslynReferencesProvider)
    {
    }
  }
}
