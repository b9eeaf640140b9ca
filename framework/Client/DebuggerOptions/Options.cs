/*
 * Holds the options for expression evaluation and for a whole session. EvaluationOptions is copied
 * by shallow clones, with a change applied only to the copy.
 */
using System;
using System.Collections.Generic;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Client.DebuggerOptions
{
  public enum DebugKind { Native, VMLessSymbols }

  public interface IEvaluationOptions
  {
    IReadOnlyCollection<string> NamespaceImports { get; }
  }

  public class EvaluationOptions : IEvaluationOptions, IPresentationOptions
  {
    public bool AllowTargetInvoke { get; set; } = true;
    public bool TryInterpret { get; set; } = true;
    public int EvaluationTimeout { get; set; } = 5000;
    public IReadOnlyCollection<string> NamespaceImports { get; set; } = Array.Empty<string>();

    /// <summary>
    /// A shallow copy: reassigning a property on the clone leaves the original alone, but
    /// NamespaceImports still points to the same collection.
    /// </summary>
    public EvaluationOptions Clone() => (EvaluationOptions) MemberwiseClone();

    /// <summary>
    /// The change runs on the clone only, and the clone is returned.
    /// </summary>
    public EvaluationOptions CloneWith(Action<EvaluationOptions> change)
    {
      var clone = Clone();
      change(clone);
      return clone;
    }

    /// <summary>
    /// Here this behaves exactly like CloneWith.
    /// </summary>
    public EvaluationOptions MutableCloneWith(Action<EvaluationOptions> change) => CloneWith(change);
  }

  public class DebuggerSessionOptions
  {
    public DebugKind DebugKind { get; set; }
    /// <summary>
    /// DebuggerSession reads EvaluationOptions through this property, so replacing it changes what
    /// the session reports.
    /// </summary>
    public EvaluationOptions EvaluationOptions { get; set; } = new EvaluationOptions();
    public bool EnableExternalSourceDebug { get; set; }
    public bool EditAndContinueEnabled { get; set; }
    public bool DisableDebugHeap { get; set; }
    public bool IgnorePrecompiledAssemblies { get; set; }
    public bool StepOverPropertiesAndOperators { get; set; }
    public bool EnableSingleThreadStepper { get; set; }
    public bool TrackHandledExceptionsInAsyncCode { get; set; }
    /// <summary>
    /// Nullable, and false by default.
    /// </summary>
    public bool? ProcessExceptionsOutsideMyCode { get; set; } = false;
    public bool DeOptimizeMethodsOnStepInAndMethodsWithBreakpoints { get; set; }
  }
}
