/*
 * Value references to the arguments of an IL stack frame. The base class reads the argument at an
 * index a subclass supplies, and it writes by copying a new value into the current argument.
 * CorArgumentReference takes that index, the name and the declared type from a metadata parameter.
 * Roles come from the role factory, which is passed the reference itself.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Values
{
  public abstract class CorArgumentReferenceBase : IValueReference<ICorValue>
  {
    protected readonly IStackFrame<ICorFrame> myFrame;
    private readonly IValueRoleFactory<ICorValue> myRoleFactory;

    protected CorArgumentReferenceBase(IStackFrame<ICorFrame> frame, IValueRoleFactory<ICorValue> roleFactory)
    {
      myFrame = frame;
      myRoleFactory = roleFactory;
    }

    protected abstract int ArgumentIndex { get; }
    public abstract string DefaultName { get; }
    public abstract IMetadataTypeLite DeclaredType { get; }
    public abstract ValueOriginKind OriginKind { get; }
    public abstract ValueFlags DefaultFlags { get; }

    /// <summary>
    /// The argument is read afresh from the frame on every call; a frame that is not an ICorIlFrame
    /// throws an argument read error.
    /// </summary>
    public ICorValue GetValue(IValueFetchOptions options)
    {
      if (myFrame.Frame is not ICorIlFrame ilFrame)
        throw ValueErrors.ArgumentReadError("The frame is not IL frame");
      return ilFrame.GetArgument(ArgumentIndex);
    }

    /// <summary>
    /// Writing does not replace the argument slot: it reads the current argument again and copies
    /// the given value into it with CopyTo.
    /// </summary>
    public void SetValue(ICorValue value, IValueFetchOptions options) => value.Value.CopyTo(GetValue(options).Value);

    public bool IsWriteable => true;
    public IStackFrame OriginatingFrame => myFrame;
    public IDebuggerHierarchyObject Parent => myFrame;
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => myRoleFactory.GetPrimaryRole(this, options);
  }

  public class CorArgumentReference : CorArgumentReferenceBase
  {
    private readonly IMetadataParameter myParameter;

    /// <summary>
    /// argumentIndex goes unchanged to ICorIlFrame.GetArgument, so it counts the way that call
    /// does; the display name comes from the parameter, not from the index.
    /// </summary>
    public CorArgumentReference(IStackFrame<ICorFrame> frame, IMetadataParameter parameter, int argumentIndex, IMetadataTypeLite declaredType,
      IValueRoleFactory<ICorValue> roleFactory) : base(frame, roleFactory)
    {
      myParameter = parameter;
      ArgumentIndex = argumentIndex;
      DeclaredType = declaredType;
    }

    protected override int ArgumentIndex { get; }
    public override string DefaultName => myParameter.Name;
    public override IMetadataTypeLite DeclaredType { get; }
    public override ValueOriginKind OriginKind => ValueOriginKind.Argument;
    public override ValueFlags DefaultFlags => ValueFlags.CanSetValue;
  }
}
