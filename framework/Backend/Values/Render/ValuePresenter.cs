/*
 * Presents a debugger value for display by switching on its primary role. GetText formats nulls,
 * strings, primitives, arrays and objects. GetChildren returns an array's elements, or an object's
 * children from the highest-priority applicable renderer, with the default field renderer as
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.Render.ChildrenRenderers;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.Values.Render
{
  // What a value shows: its text by its primary role, and its children (an array's elements, an object's fields or
  // what the most specific applicable renderer gives for its type).
  [DebuggerSessionComponent]
  public class ValuePresenter<TValue>(ObjectChildrenRenderer<TValue> objectRenderer,
    IEnumerable<ArrayChildrenRendererBase<TValue, IObjectValueRole<TValue>>> objectRenderers)
  {
    /// <summary>
    /// Primitives use the invariant culture, so 1.5 prints as 1.5 under any locale. A
    /// two-dimensional int array shows as {System.Int32[2, 3]}. A role matching none of these cases
    /// throws NotSupportedException.
    /// </summary>
    public string GetText(IValueReference<TValue> reference, IPresentationOptions options) => reference.GetPrimaryRole(options) switch
    {
      INullValueRole => "null",
      IStringValueRole s => "\"" + s.GetString() + "\"",
      IPrimitiveValueRole p => p.GetPrimitive() switch
      {
        bool b => b ? "true" : "false",
        char c => $"'{c}'",
        var v => Convert.ToString(v, CultureInfo.InvariantCulture),
      },
      IArrayValueRole<TValue> a => $"{{{a.ElementType?.FullName}[{string.Join(", ", a.Dimensions)}]}}",
      IObjectValueRole<TValue> o => $"{{{o.Type?.FullName}}}",
      var role => throw new NotSupportedException($"No presentation for {role}"),
    };

    public IEnumerable<IValueEntity> GetChildren(IValueReference<TValue> reference, IPresentationOptions options,
      CancellationToken token = default)
    {
      switch (reference.GetPrimaryRole(options))
      {
        case IArrayValueRole<TValue> array:
          return array.GetElementReferences();
        case IObjectValueRole<TValue> obj:
          // MaxBy gives null when no renderer applies, which selects the field renderer. Among
          // renderers of equal priority, MaxBy keeps the first.
          var renderer = objectRenderers.Where(r => r.IsApplicableTo(obj.Type, options, null)).MaxBy(r => r.Priority);
          return renderer != null
            ? renderer.Render(obj, obj.Type, options, null, token)
            : objectRenderer.GetChildren(obj, obj.Type, options, null, token);
        // Nulls, strings and primitives have no children.
        default:
          return Enumerable.Empty<IValueEntity>();
      }
    }
  }
}
