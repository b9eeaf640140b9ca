using System.Collections.Generic;
using Mono.Debugging.Backend.Values.ValueReferences;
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

  public interface IValueFactory<TValue>
  {
  }
}
