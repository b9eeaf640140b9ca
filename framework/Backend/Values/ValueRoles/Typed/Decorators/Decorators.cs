/*
 * Reads an async state machine's state and its MoveNext method from the debuggee object. The
 * decorator wraps the value reference, uses its object role when there is one, and otherwise falls
 * back to the declared type.
 */
using System;
using System.Linq;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;

namespace Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators
{
  public interface IAsyncStateMachineDecorator
  {
    IMetadataTypeLite Type { get; }
    int GetState();
    IMetadataMethodLite GetMoveNextMethod();
  }

  public class AsyncStateMachineDecorator<TValue>(IValueReference<TValue> valueReference, IValueFetchOptions options) : IAsyncStateMachineDecorator
  {
    protected readonly IValueFetchOptions Options = options;

    public IValueReference<TValue> ValueReference { get; } = valueReference;

    public IObjectValueRole<TValue> Role => ValueReference.AsObjectSafe(Options);

    public IMetadataTypeLite Type => Role?.Type ?? ValueReference.DeclaredType;

    /// <summary>
    /// A missing object role, a missing &lt;&gt;1__state field or a non-primitive value all read as
    /// 0.
    /// </summary>
    public int GetState() => Role.ReadInt32Field("<>1__state", Options) ?? 0;

    public IMetadataMethodLite GetMoveNextMethod()
    {
      // Only metadata-backed class types yield a MoveNext; any other type, or no parameterless
      // MoveNext, gives null.
      var typeInfo = ((Type as JetMetadataTypeLite)?.MetadataType as IMetadataClassType)?.Type;
      var method = typeInfo?.GetMethods().FirstOrDefault(m => m.Name == "MoveNext" && m.Parameters.Length == 0);
      return method == null ? null : new JetMetadataMethodLite(method);
    }
  }

  public static class DecoratorsEx
  {
    /// <summary>
    /// Convert.ToInt32 throws for a primitive outside the int range, such as a large long.
    /// </summary>
    public static int? ReadInt32Field<TValue>(this IObjectValueRole<TValue> role, string field, IValueFetchOptions options) =>
      role?.GetInstanceFieldReference(field, true)?.GetPrimaryRole(options) is IPrimitiveValueRole primitive
        ? Convert.ToInt32(primitive.GetPrimitive())
        : null;
  }
}
