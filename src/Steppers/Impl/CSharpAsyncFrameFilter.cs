/*
 * Decides whether a call-stack frame backed by a Cor frame belongs to async plumbing and should be
 * hidden. A frame is skipped when its declaring type is one of the listed builders or awaiters. It
 * is also skipped for certain Task and ValueTask wait and notification methods, and for a
 * non-MoveNext method whose caller is a builder. Frames that are not Cor frames are never skipped.
 * The session is used only to resolve metadata for the frame and its caller.
 */
using System.Collections.Generic;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Steppers.Impl;

[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CSharpAsyncFrameFilter : IFrameFilter
{
  private readonly CorDebuggerSession mySession;
  private readonly ILogger myLogger;

  public CSharpAsyncFrameFilter(CorDebuggerSession session, ILogger logger)
  {
    mySession = session;
    myLogger = logger;
  }

  /// <summary>
  /// Names are compared exactly against the declaring type's fully qualified name, so generic types
  /// are listed with their arity suffix such as `1.
  /// </summary>
  private static readonly HashSet<string> ourSkipTypes = new()
  {
    "System.Runtime.CompilerServices.AsyncTaskMethodBuilder",
    "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1",
    "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder",
    "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1",
    "System.Runtime.CompilerServices.TaskAwaiter",
    "System.Runtime.CompilerServices.TaskAwaiter`1",
    "System.Runtime.CompilerServices.ValueTaskAwaiter",
    "System.Runtime.CompilerServices.ValueTaskAwaiter`1",
  };

  public bool SkipFrame(IStackFrame frame)
  {
    if (frame is not IStackFrame<ICorFrame> corFrame)
      return false;

    var topFrame = corFrame.Frame;

    var method = CorMetadataUtil.GetMetadataMethod(mySession, topFrame);
    // callerMethod may be null, and the null-conditional then leaves callerTypeFullName null, so
    // the caller test below cannot match.
    var callerMethod = CorMetadataUtil.GetMetadataMethod(mySession, topFrame.GetCallerSafe());
    var typeFullName = method?.DeclaringType.FullyQualifiedName;
    var callerTypeFullName = callerMethod?.DeclaringType.FullyQualifiedName;
    myLogger.Trace($"CSharpAsyncFrameFilter: name0 = {typeFullName}, name1 = {callerTypeFullName}");
    // A null type name from an unresolved method is not in the set and falls through to the next
    // checks.
    if (ourSkipTypes.Contains(typeFullName))
      return true;

    if (typeFullName == "System.Threading.Tasks.Task" ||
        typeFullName == "System.Threading.Tasks.ValueTask")
    {
      // method is non-null here, because typeFullName was one of two non-null names.
      if (method.Name == "Wait" ||
          method.Name == "GetAwaiter" ||
          method.Name == "SetNotificationForWaitCompletion" ||
          method.Name == "NotifyDebuggerOfWaitCompletionIfNecessary")
      {
        return true;
      }
    }

    // A MoveNext called from a builder is the async method's own body, so only other methods
    // called straight from a builder are hidden.
    if (method?.Name != "MoveNext")
    {
      if (callerTypeFullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" ||
          callerTypeFullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" ||
          callerTypeFullName == "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder" ||
          callerTypeFullName == "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1" ||
          callerTypeFullName == "System.Runtime.CompilerServices.AsyncMethodBuilderCore")
      {
        return true;
      }
    }

    return false;
  }
}
