/*
 * Defines frames and call stacks typed by a back end's frame object. StackFrame keeps its frame
 * together with the debuggee timestamp of the read, re-reads it through a callback once the
 * debuggee has run, and builds its physical adapter lazily. The values providers and
 * FrameValuesUtil read locals, arguments and this through that adapter and turn a null list into
 * an empty one. PrioritizedMembersManager maps a type's full name to member names used as a
 * frame's extra presentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.CallStacks
{
  public interface IStackFrame<out TFrame> : IStackFrame, IDebuggerHierarchyObject
  {
    TFrame Frame { get; }
  }

  public interface IStackFrameInternal : IStackFrame
  {
    IFramePhysicalAdapter PhysicalAdapter { get; }
  }

  public interface ICallStack<TFrame> : ICallStack
  {
    IReadOnlyList<IStackFrame<TFrame>> Frames { get; }
  }

  public class StackFrame<TFrame> : IStackFrame<TFrame>, IStackFrameInternal
  {
    private readonly ulong myAppDomainId;
    /// <summary>
    /// Lazy so that the adapter is built at most once, on first use, and receives this frame.
    /// </summary>
    private readonly Lazy<IFramePhysicalAdapter> myPhysicalAdapter;
    /// <summary>
    /// Takes the frame's index and returns a fresh frame object; null means the frame is never read
    /// again.
    /// </summary>
    private readonly Func<int, TFrame> myReadAgain;
    private TFrame myFrame;
    /// <summary>
    /// Debuggee timestamp at which myFrame was read, compared with the session's current timestamp
    /// in Frame.
    /// </summary>
    private long myTimestamp;

    public StackFrame(IDebuggerSessionInternal session, ICallStack callStack, int index, TFrame frame, ulong appDomainId,
      Func<StackFrame<TFrame>, IFramePhysicalAdapter> createPhysicalAdapter, Func<int, TFrame> readAgain = null)
    {
      DebuggerSession = session;
      CallStack = callStack;
      Index = index;
      myFrame = frame;
      myTimestamp = session.DebuggeeTimestamp;
      myReadAgain = readAgain;
      myAppDomainId = appDomainId;
      myPhysicalAdapter = new Lazy<IFramePhysicalAdapter>(() => createPhysicalAdapter(this));
    }

    public IDebuggerSessionInternal DebuggerSession { get; }
    public ICallStack CallStack { get; }
    public int Index { get; }
    // A frame of a live debuggee is read again once the debuggee has run since (an evaluation runs it): the runtime's frame
    // objects of the earlier stop are dead by then.
    public TFrame Frame
    {
      get
      {
        // Example: a frame read at timestamp 5 is accessed after an evaluation has moved the
        // session to 6. The getter re-reads frame Index and stores 6, and later accesses at 6
        // return that cached frame.
        if (myReadAgain != null && DebuggerSession.DebuggeeTimestamp != myTimestamp)
        {
          myTimestamp = DebuggerSession.DebuggeeTimestamp;
          myFrame = myReadAgain(Index);
        }
        return myFrame;
      }
    }
    public IFramePhysicalAdapter PhysicalAdapter => myPhysicalAdapter.Value;

    /// <summary>
    /// The caller is the next index in the owning call stack. The last frame, or a stack not typed
    /// by TFrame, gives null.
    /// </summary>
    public IStackFrame CallerFrame =>
      CallStack is ICallStack<TFrame> { Frames: var frames } && Index + 1 < frames.Count ? frames[Index + 1] : null;

    public ulong GetAppDomainId() => myAppDomainId;

    public override string ToString() => $"#{Index} {Frame}";
  }

  public enum StackFrameOrigin
  {
    User,
    System,
  }

  public enum StackFrameKind
  {
    Unknown,
    IL,
    Native,
    Internal,
  }

  public interface IStackFrameProperties
  {
    SourceLocation SourceLocation { get; }
    int ILOffset { get; }
  }

  public class StackFrameProperties(
    StackFrameOrigin origin, SourceLocation sourceLocation, uint ip, string module,
    bool isAwaitStateMachineMoveNext, bool isAwaitStateMachineFinished, bool isIteratorStateMachineMoveNext,
    bool isExceptionTrace, bool isHidden, bool hasDebugInfo, string moduleName, string function, string type,
    string namespaceName, StackFrameKind kind, bool includeCallSiteInfo = false, uint token = 0) : IStackFrameProperties
  {
    public SourceLocation SourceLocation { get; } = sourceLocation;
    /// <summary>
    /// An instruction pointer above int.MaxValue wraps to a negative offset in an unchecked
    /// context.
    /// </summary>
    public int ILOffset { get; } = (int) ip;
    public string Function { get; } = function;
    public string Type { get; } = type;
    public string NamespaceName { get; } = namespaceName;
    public StackFrameOrigin Origin { get; } = origin;
    public string Module { get; } = module;
    public string ModuleName { get; } = moduleName;
    public StackFrameKind Kind { get; } = kind;
    public bool IsHidden { get; } = isHidden;
    public uint Token { get; } = token;
    /// <summary>
    /// Settable after construction and starts empty rather than null.
    /// </summary>
    public IReadOnlyList<string> ExtraPresentation { get; set; } = Array.Empty<string>();
  }

  public class FramePropertiesCalculationOptions(SymbolsSourceType symbolsSourceType)
  {
    public SymbolsSourceType SymbolsSourceType { get; } = symbolsSourceType;
  }

  public interface IStackFrameExtension
  {
  }

  /// <summary>
  /// Several providers can exist for one frame type, and callers pick the first one whose
  /// IsApplicable accepts the frame.
  /// </summary>
  public interface IStackFramePropertiesProvider<TFrame>
  {
    bool IsApplicable(IStackFrame<TFrame> frame);
    IStackFrameProperties GetFrameProperties(IStackFrame<TFrame> frame, FramePropertiesCalculationOptions options);
  }

  public interface IStackFrameExtensionProvider<TFrame>
  {
  }

  public interface IFrameValuesProvider<TFrame>
  {
  }

  /// <summary>
  /// Reads a frame's values through its physical adapter, and applies only to frames that implement
  /// IStackFrameInternal.
  /// </summary>
  public class GenericFrameValuesProvider<TFrame, TValue>(ILogger logger) : IFrameValuesProvider<TFrame>
  {
    public virtual bool IsApplicable(IStackFrame<TFrame> frame) => frame is IStackFrameInternal;

    /// <summary>
    /// A null list from the adapter becomes an empty sequence, so callers can enumerate it without
    /// a null check.
    /// </summary>
    public virtual IEnumerable<IValueReference> GetLocals(IStackFrame<TFrame> frame) =>
      ((IStackFrameInternal) frame).PhysicalAdapter.GetLocals() ?? Enumerable.Empty<IValueReference>();

    public virtual IEnumerable<IValueReference> GetArguments(IStackFrame<TFrame> frame) =>
      ((IStackFrameInternal) frame).PhysicalAdapter.GetArguments() ?? Enumerable.Empty<IValueReference>();

    public virtual IValueReference GetThis(IStackFrame<TFrame> frame) => ((IStackFrameInternal) frame).PhysicalAdapter.GetThis();
  }

  public class NativeFrameValuesProvider<TFrame, TValue>(ILogger logger) : IFrameValuesProvider<TFrame>
  {
  }

  /// <summary>
  /// Registered for the base DebuggerType, so a session of any debugger type gets one shared
  /// instance per scope.
  /// </summary>
  [DebuggerSessionComponent(typeof(DebuggerType))]
  public class PrioritizedMembersManager
  {
    /// <summary>
    /// Keyed by a type's full name and read under a lock on the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, List<string>> myMembers = new();

    public IReadOnlyList<string> GetPrioritizedMembers(string typeName)
    {
      lock (myMembers)
        return myMembers.TryGetValue(typeName ?? "", out var list) ? list.ToArray() : Array.Empty<string>();
    }
  }

  public static class FrameValuesUtil
  {
    public static IReadOnlyList<string> GetFrameExtraPresentation<TValue>(IStackFrameInternal frame,
      PrioritizedMembersManager membersManager, IValueServicesFacade<TValue> valueServices)
    {
      // The type of the frame's this supplies the lookup key. A frame without this, or a missing
      // manager, gives no extra presentation.
      var thisType = frame.PhysicalAdapter.GetThis()?.DeclaredType;
      if (thisType == null || membersManager == null)
        return Array.Empty<string>();
      return membersManager.GetPrioritizedMembers(thisType.FullName);
    }

    /// <summary>
    /// Works on any IStackFrame by converting it with ToInternal, and returns empty instead of null
    /// like the providers above.
    /// </summary>
    public static IEnumerable<IValueReference> GetLocalVariables2(this IStackFrame frame, IPresentationOptions options) =>
      frame.ToInternal().PhysicalAdapter.GetLocals() ?? Enumerable.Empty<IValueReference>();

    public static IEnumerable<IValueReference> GetArguments2(this IStackFrame frame, IPresentationOptions options) =>
      frame.ToInternal().PhysicalAdapter.GetArguments() ?? Enumerable.Empty<IValueReference>();

    public static IValueReference GetThis(this IStackFrame frame, IPresentationOptions options) =>
      frame.ToInternal().PhysicalAdapter.GetThis();
  }
}
