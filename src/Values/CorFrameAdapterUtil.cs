/*
 * Maps each generic parameter of a frame's method and of its declaring type to the concrete type
 * the frame runs with, matching by position. For a frame in Dictionary<int, string>.Find<bool>,
 * TKey maps to int, TValue to string and the method's parameter to bool. When no method is found
 * behind the frame, the map is empty.
 */
using System.Collections.Generic;
using JetBrains.Debugger.Model.Solution;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.MetadataLite.JetMetadataLite;

namespace Mono.Debugging.Win32.Values
{
  public static class CorFrameAdapterUtil
  {
    public static IDictionary<IMetadataTypeParameter, IMetadataType> GetFrameSubstitution(
      this IFramePhysicalAdapter frameAdapter)
    {
      var dictionary = new Dictionary<IMetadataTypeParameter, IMetadataType>();
      var methodLite = PerformerUtil.As<JetMetadataMethodLite>(frameAdapter.Method);
      var method = methodLite?.Method;
      if (method is null)
      {
        return dictionary;
      }

      var declaringTypeTypeParameters = method.DeclaringType.TypeParameters;
      // Each frame argument is expected to have a parameter at the same index and a
      // JetMetadataTypeLite as its metadata type.
      for (var index = 0; index < frameAdapter.TypeGenericArguments.Count; ++index)
      {
        var reifiedType = frameAdapter.TypeGenericArguments[index];
        var parameter = declaringTypeTypeParameters[index];
        var typeLite = PerformerUtil.As<JetMetadataTypeLite>(reifiedType.MetadataType)!;
        dictionary[parameter] = typeLite.MetadataType;
      }

      var methodTypeParameters = method.TypeParameters;
      for (var index = 0; index < frameAdapter.MethodGenericArguments.Count; ++index)
      {
        var reifiedType = frameAdapter.MethodGenericArguments[index];
        var parameter = methodTypeParameters[index];
        var typeLite = PerformerUtil.As<JetMetadataTypeLite>(reifiedType.MetadataType)!;
        dictionary[parameter] = typeLite.MetadataType;
      }

      return dictionary;
    }
  }
}
