/*
 * Defines references to debugger values and a cache over them. FetchedCachedValue fetches a
 * reference's value without its own cache on first use, or when a validity check fails, and keeps
 * it until Reset. ValueReferenceEx adds a cache factory, role lookups that turn an evaluator
 * failure into null, and a field lookup by name.
 */
using System;
using System.Linq;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Backend.Values.ValueReferences
{
  public interface IDebuggerHierarchyObject
  {
  }

  public interface IValueEntity
  {
  }

  public interface IValueReference : IValueEntity
  {
    string DefaultName { get; }
    IMetadataTypeLite DeclaredType { get; }
    ValueOriginKind OriginKind { get; }
    ValueFlags DefaultFlags { get; }
    IStackFrame OriginatingFrame { get; }
    IValueRole GetPrimaryRole(IValueFetchOptions options);
  }

  public interface IValueReference<TValue> : IValueReference
  {
    TValue GetValue(IValueFetchOptions options);
    void SetValue(TValue value, IValueFetchOptions options);
  }

  public interface IFieldValueReference<TValue> : IValueReference<TValue>
  {
  }

  public interface ICachedValueReference<TValue> : IValueReference<TValue>
  {
    TValue GetValueNoCache(IValueFetchOptions options);
  }

  public class FetchedCachedValue<TValue>
  {
    private readonly ICachedValueReference<TValue> myReference;
    private readonly Func<TValue, bool> myIsValid;
    /// <summary>
    /// Separate from myValue so that a null or default value stays cached instead of being fetched
    /// on every call.
    /// </summary>
    private bool myHasValue;
    private TValue myValue;

    public FetchedCachedValue(ICachedValueReference<TValue> reference, Func<TValue, bool> isValid)
    {
      myReference = reference;
      myIsValid = isValid;
    }

    /// <summary>
    /// Serialized by a lock on this object, so concurrent callers fetch at most once per
    /// invalidation. Example: with isValid rejecting a value that is no longer live, the next Get
    /// fetches again; otherwise every call returns the first value.
    /// </summary>
    public TValue Get(IValueFetchOptions options)
    {
      lock (this)
      {
        if (!myHasValue || myIsValid != null && !myIsValid(myValue))
        {
          myValue = myReference.GetValueNoCache(options);
          myHasValue = true;
        }
        return myValue;
      }
    }

    public void Reset()
    {
      lock (this)
      {
        myHasValue = false;
        myValue = default;
      }
    }
  }

  public static class ValueReferenceEx
  {
    public static FetchedCachedValue<TValue> CreateCachedValue<TValue>(this ICachedValueReference<TValue> reference, Func<TValue, bool> isValid = null) =>
      new(reference, isValid);

    /// <summary>
    /// Only EvaluatorException is caught. A null reference, or a primary role of another type, also
    /// gives null.
    /// </summary>
    public static TRole GetExactPrimaryRoleSafe<TValue, TRole>(this IValueReference<TValue> reference, IValueFetchOptions options) where TRole : class, IValueRole
    {
      try
      {
        return reference?.GetPrimaryRole(options) as TRole;
      }
      catch (EvaluatorException)
      {
        return null;
      }
    }

    public static IObjectValueRole<TValue> AsObjectSafe<TValue>(this IValueReference<TValue> reference, IValueFetchOptions options) =>
      reference.GetExactPrimaryRoleSafe<TValue, IObjectValueRole<TValue>>(options);

    /// <summary>
    /// Returns the first field whose DefaultName equals the name exactly, or null when none does.
    /// </summary>
    public static IValueReference<TValue> GetInstanceFieldReference<TValue>(this IObjectValueRole<TValue> role, string name, bool searchInBase) =>
      role.GetInstanceFieldReferences(searchInBase).FirstOrDefault(f => f.DefaultName == name);
  }
}
