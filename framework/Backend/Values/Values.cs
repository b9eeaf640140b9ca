/*
 * Declares frame access for values (method, generic arguments, this, arguments and locals), a
 * wrapper tying a value to its typed reference, and a factory for primitives in the debuggee.
 */
using System.Collections.Generic;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Backend.Values
{
  public interface IFramePhysicalAdapter
  {
    IMetadataMethodLite Method { get; }
    IList<IReifiedType> TypeGenericArguments { get; }
    IList<IReifiedType> MethodGenericArguments { get; }
    IValueReference GetThis();
    IEnumerable<IValueReference> GetArguments();
    IEnumerable<IValueReference> GetLocals();
  }

  public interface IValue<TValue> : IValue
  {
    IValueReference<TValue> ValueReference { get; }
  }

  public sealed class Value<TValue>(IValueReference<TValue> reference) : IValue<TValue>
  {
    public IValueReference<TValue> ValueReference => reference;
  }

  public interface IValueFactory<TValue>
  {
    /// <summary>
    /// Creates the primitive in the context of the given frame; TaskIdManager uses this to write
    /// task ids.
    /// </summary>
    TValue CreatePrimitive(IStackFrame frame, object primitive);
  }
}
