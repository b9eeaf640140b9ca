/*
 * Data for smart step into: a provider lists the calls on the current line as elements. The chosen
 * element's index and the token of the line's method then drive the stepper's steps in and out.
 * Back ends subclass the provider and may adjust the list through a hook.
 */
using System.Collections.Generic;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;

namespace Mono.Debugging.Client
{
  // One call on the current line that the user may step into.
  public class SmartStepIntoElement
  {
    public SmartStepIntoElement(string methodName, string declaringType, uint methodToken, int offset)
    {
      MethodName = methodName;
      DeclaringType = declaringType;
      MethodToken = methodToken;
      Offset = offset;
    }

    public string MethodName { get; }
    public string DeclaringType { get; }
    public uint MethodToken { get; }
    public int Offset { get; }

    /// <summary>
    /// The declaring type is null when the specification has no owner type, and ToString then
    /// starts with the dot.
    /// </summary>
    public static SmartStepIntoElement FromMethodSpecification(MethodSpecification method, int offset) =>
      new(method.Method.Name, method.OwnerType?.Type?.FullyQualifiedName, method.Method.Token.Value, offset);

    public override string ToString() => $"{DeclaringType}.{MethodName}";
  }

  /// <summary>
  /// SmartStepComplete in the stepper aims at TargetIndex when it is zero or more, else at
  /// SelectedIndex; MethodToken is the line's own method, which it steps back into.
  /// </summary>
  public class SmartStepIntoInfo
  {
    public SmartStepIntoInfo(int selectedIndex, int targetIndex, List<SmartStepIntoElement> elements, uint methodToken,
      string methodName, uint endOffset)
    {
      SelectedIndex = selectedIndex;
      TargetIndex = targetIndex;
      Elements = elements;
      MethodToken = methodToken;
      MethodName = methodName;
      EndOffset = endOffset;
    }

    public int SelectedIndex { get; }
    public int TargetIndex { get; set; }
    public List<SmartStepIntoElement> Elements { get; }
    public uint MethodToken { get; }
    public string MethodName { get; }
    public uint EndOffset { get; }
  }

  // Lists the calls between the current sequence point and the next one for smart step into.
  public abstract class SmartStepIntoProvider
  {
    protected SmartStepIntoProvider(ILogger logger, IExpressionRangeProvider expressionRangeProvider)
    {
      Logger = logger;
      ExpressionRangeProvider = expressionRangeProvider;
    }

    protected ILogger Logger { get; }
    protected IExpressionRangeProvider ExpressionRangeProvider { get; }

    public abstract SmartStepIntoInfo GetSmartStepIntoInfo(long threadId);

    /// <summary>
    /// A document with no url, or no document at all, stops the list.
    /// </summary>
    protected bool ShouldBreakSmartStepIntoListBuilding(IManagedDocument document) => document?.Url == null;

    // A call through a delegate's Invoke has no target to show: the line's list is not built.
    protected bool ShouldBreakSmartStepIntoListBuilding(MethodSpecification method) => false;

    /// <summary>
    /// Runs on the finished list; the base keeps it as is.
    /// </summary>
    protected virtual void CustomizeSmartStepIntoElements(List<SmartStepIntoElement> elements, IManagedSequencePoint sequencePoint)
    {
    }
  }
}
