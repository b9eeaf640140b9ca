/*
 * Extension methods on ICorDebugType that make the stopped debuggee run code for a type. One runs
 * a type's static constructor; the other allocates an instance without running any constructor.
 * Both wrap the work in a call object bound to the frame's thread, the fetch options and an
 * ICorDebugEval, and then hand it to session.RuntimeInvoke on the given stack frame.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.ExpressionEvaluation.ExpressionTree;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CorMethodCalls;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Values;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Mono.Debugging.Win32 {
  [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "")]
  public static class CorDebugTypeUtil {
    /// <summary>
    /// Returns false only when the type is neither a class nor a value type, or when no type info
    /// can be found for its metadata. A type with no static constructor still returns true, since
    /// there is nothing to run. The value produced by RuntimeInvoke is discarded.
    /// </summary>
    public static bool CallStaticConstructor(
      [NotNull] this ICorDebugType corDebugType,
      [NotNull] CorDebuggerSession session,
      [NotNull] IStackFrame stackFrame,
      [NotNull] IValueFetchOptions options,
      [NotNull] ICorDebugEval eval,
      [NotNull] ILogger logger
    ) {
      var corType = corDebugType.Type();

      // Primitives, arrays, pointers and other element types are rejected here because they have
      // no class constructor to look up.
      if (corType != CorElementType.ELEMENT_TYPE_CLASS && corType != CorElementType.ELEMENT_TYPE_VALUETYPE) {
        logger.Verbose("Skip ForceLoad type, because type is not class or value type");
        return false;
      }

      var metadataType = CorMetadataUtil.GetMetadataType(corDebugType, session);

      logger.Trace($"Trying to ForceLoad type: {metadataType}");

      var typeInfo = MetadataUtil.GetTypeInfoForMetadataType(metadataType);
      if (typeInfo == null)
        return false;

      // A CLR type has at most one class constructor (.cctor), so the first match is the only one.
      var method = typeInfo.GetMethods().FirstOrDefault(method => method.IsClassConstructor());
      if (method == null) {
        logger.Verbose($"Cannot find static constructor for type {typeInfo}");

        return true;
      }

      // The method token comes from typeInfo's metadata but is resolved in the module of the
      // type's class, so both must describe the same module. No type arguments are passed to the
      // call.
      var function = corDebugType.GetClass().GetModule().GetFunctionFromToken(method.Token.Value);
      var corCall = new CorStaticConstructorCall(session, function, new ICorDebugType[]{}, stackFrame.CallStack.Thread, options, eval);

      session.RuntimeInvoke(stackFrame, corCall, options);

      return true;
    }

    /// <summary>
    /// If no eval is given, a new one is created from the frame. The frame's physical adapter is
    /// cast to CorFramePhysicalAdapter to get the AppDomain that the class is resolved in, so any
    /// other adapter type throws InvalidCastException. Returns the value that RuntimeInvoke yields
    /// for the new object.
    /// </summary>
    public static ICorDebugValue NewObjectNoConstructor(this ICorDebugType corType, IStackFrame<ICorFrame> stackFrame, CorDebuggerSession session, IValueFetchOptions options, ICorDebugEval eval = null)
    {
      if (eval == null)
      {
        eval = stackFrame.CreateEval();
      }

      var debugClass = corType.GetCorTypeClass(session, ((CorFramePhysicalAdapter)stackFrame.ToInternal().PhysicalAdapter).AppDomain);
      var typeArgs = corType.TypeParametersOnlyObject();

      var corCall = new CorNewObjectNoConstructorCall(session, debugClass, typeArgs, stackFrame.CallStack.Thread, options, eval);

      return session.RuntimeInvoke(stackFrame, corCall, options);
    }
  }
}
