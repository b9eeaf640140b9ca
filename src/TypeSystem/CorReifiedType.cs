/*
 * Pairs a runtime ICorDebugType with its metadata type. The metadata is either given at
 * construction or computed from the runtime type through the session, at most once, on the first
 * read of MetadataType. Equality and hashing look only at CorType, so two instances with the same
 * runtime type are equal whatever metadata they hold.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.JetMetadataLite;

namespace Mono.Debugging.Win32.TypeSystem
{
  public class CorReifiedType : IReifiedType, IEquatable<CorReifiedType>
  {
    private readonly Lazy<IMetadataTypeLite> myMetadataType;

    public CorReifiedType(ICorDebugType corType, CorDebuggerSession session)
    {
      CorType = corType;
      // The session is captured by the lambda and is used only when MetadataType is first read.
      myMetadataType = new Lazy<IMetadataTypeLite>(() => corType.GetMetadataType(session).ToLite());
    }

    public CorReifiedType(ICorDebugType corType, IMetadataTypeLite metadataType)
    {
      CorType = corType;
      myMetadataType = new Lazy<IMetadataTypeLite>(metadataType);
    }

    public ICorDebugType CorType { get; }

    public IMetadataTypeLite MetadataType => myMetadataType.Value;

    public bool Equals(CorReifiedType other) => other != null && Equals(CorType, other.CorType);

    public override bool Equals(object obj) => Equals(obj as CorReifiedType);

    public override int GetHashCode() => CorType?.GetHashCode() ?? 0;
  }
}
