/*
 * Produces the children of an object or array value. The object renderer lists instance fields
 * including inherited ones. The array renderer base lets subclasses state which types they handle
 * and at what priority, and SplitChunk pages long element ranges into nested groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.Backend.Values.Render.ChildrenRenderers
{
  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class ObjectChildrenRenderer<TValue>
  {
    public IEnumerable<IValueEntity> GetChildren(IObjectValueRole<TValue> valueRole, IMetadataTypeLite instanceType,
      IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token) =>
      valueRole.GetInstanceFieldReferences(true);
  }

  public abstract class ArrayChildrenRendererBase<TValue, TRole> where TRole : IValueRole
  {
    public const int ChunkSize = 100;

    /// <summary>
    /// Filled by the container's [Injected] property selection after construction, so it is still
    /// null inside a constructor.
    /// </summary>
    [Injected]
    public IValueServicesFacade<TValue> ValueServices { get; protected internal set; }

    /// <summary>
    /// ValuePresenter picks the applicable renderer with the highest priority.
    /// </summary>
    public virtual int Priority => 0;

    protected abstract bool IsApplicable(IMetadataTypeLite type, IPresentationOptions options, IUserDataHolder dataHolder);

    protected abstract IEnumerable<IValueEntity> GetChildren(TRole valueRole, IMetadataTypeLite instanceType,
      IPresentationOptions options, IUserDataHolder dataHolder, CancellationToken token);

    public bool IsApplicableTo(IMetadataTypeLite type, IPresentationOptions options, IUserDataHolder dataHolder) =>
      IsApplicable(type, options, dataHolder);

    public IEnumerable<IValueEntity> Render(TRole valueRole, IMetadataTypeLite instanceType, IPresentationOptions options,
      IUserDataHolder dataHolder, CancellationToken token) => GetChildren(valueRole, instanceType, options, dataHolder, token);

    // Up to ChunkSize elements are shown directly; longer ranges are split into groups of at most ChunkSize children each.
    protected IEnumerable<IValueEntity> SplitChunk(int start, int length, Func<int, IValueReference<TValue>> getElement, CancellationToken token)
    {
      if (length <= ChunkSize)
      {
        for (var i = start; i < start + length; i++)
        {
          token.ThrowIfCancellationRequested();
          yield return getElement(i);
        }
        yield break;
      }

      // step grows by powers of ChunkSize until step times ChunkSize reaches length, so the top
      // level has at most ChunkSize groups, and the long cast keeps that product from overflowing.
      // Example: length 250 keeps step 100 and gives groups 0-99, 100-199 and 200-249. Length
      // 25000 makes step 10000 and gives three groups, each of which splits again into groups of
      // 100.
      var step = ChunkSize;
      while ((long) step * ChunkSize < length)
        step *= ChunkSize;
      // Each group re-enters SplitChunk lazily for its own range with the same element getter and
      // token. The last group is shortened to end at start + length.
      for (var from = start; from < start + length; from += step)
        yield return new ChunkValueGroup(from, Math.Min(step, start + length - from),
          (s, l) => SplitChunk(s, l, getElement, token));
    }
  }

  public class ChunkValueGroup(int start, int length, Func<int, int, IEnumerable<IValueEntity>> getChildren) : IValueEntity
  {
  }
}
