/*
 * Renders a method view as one line in stack-trace style. Full detail is shown only for the
 * JetBrains-backed method view; any other view shows its bare name.
 */
using System.Linq;
using Mono.Debugging.MetadataLite.JetMetadataLite;

namespace Mono.Debugging.MetadataLite.API.Formatting
{
  public static class MetadataLiteFormatting
  {
    // Formats like a runtime stack trace line: Namespace.Type.Method[T](Int32 x, String y)
    public static string FormatAsStackTrace(this IMetadataMethodLite method)
    {
      // Other implementations give no parameter or type-parameter data here, so only the name is
      // shown.
      if (method is not JetMetadataMethodLite { Method: var m } lite)
        return method.Name;
      // An explicitly given declaring type wins over the method's own. A '+' in a nested name
      // becomes '.', so Outer+Inner prints as Outer.Inner.
      var type = (lite.DeclaringType?.Type ?? m.DeclaringType)?.FullName?.Replace('+', '.');
      var generics = m.TypeParameters.Length > 0 ? "[" + string.Join(",", m.TypeParameters.Select(p => p.Name)) + "]" : "";
      var parameters = string.Join(", ", m.Parameters.Select(p => $"{ShortName(p.Type?.FullName)} {p.Name}"));
      return $"{(type == null ? "" : type + ".")}{m.Name}{generics}({parameters})";
    }

    /// <summary>
    /// Drops the namespace but keeps the generic arguments. For
    /// System.Collections.Generic.List&lt;System.Int32&gt;, the head before '&lt;' has its last dot
    /// just before List, so the result is List&lt;System.Int32&gt;. A null type name prints as '?'.
    /// </summary>
    private static string ShortName(string fullName)
    {
      if (fullName == null)
        return "?";
      var genericStart = fullName.IndexOf('<');
      var head = genericStart < 0 ? fullName : fullName.Substring(0, genericStart);
      return fullName.Substring(head.LastIndexOf('.') + 1);
    }
  }
}
