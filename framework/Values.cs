/*
 * Collects value-layer helpers: a facade that pairs the role and value factories, builders for the
 * evaluator errors raised when a local or argument can't be read, and SnapshotValueInfo.
 */
using System;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging
{
  public interface IValueServicesFacade<TValue>
  {
    IValueRoleFactory<TValue> RoleFactory { get; }
    IValueFactory<TValue> ValueFactory { get; }
  }

  public static class ValueErrors
  {
    public static EvaluatorException LocalVariableReadError(string message) => new($"Cannot read local variable: {message}");
    public static EvaluatorException ArgumentReadError(string message) => new($"Cannot read argument: {message}");
  }

  /// <summary>
  /// Copies a reference's name, origin kind, default flags and declared type when it is created, so
  /// the snapshot keeps them without holding the reference. CreateFrom maps a null reference to
  /// null.
  /// </summary>
  public sealed class SnapshotValueInfo(string name, ValueOriginKind originKind, ValueFlags defaultFlags, IMetadataTypeLite declaredType)
  {
    public string Name { get; } = name;
    public ValueOriginKind OriginKind { get; } = originKind;
    public ValueFlags DefaultFlags { get; } = defaultFlags;
    public IMetadataTypeLite DeclaredType { get; } = declaredType;

    public static SnapshotValueInfo CreateFrom(IValueReference reference) =>
      reference == null ? null : new(reference.DefaultName, reference.OriginKind, reference.DefaultFlags, reference.DeclaredType);
  }
}
