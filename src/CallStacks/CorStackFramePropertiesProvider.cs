/*
 * Builds display properties for Cor debugger stack frames: function, type, namespace, module,
 * source position, origin and async or iterator state-machine flags. In mixed mode it also reports
 * the native instruction address as a frame extension. GetFrameProperties delegates to
 * CreateFrameProperties, which branches on the frame type. For IL frames it maps a state machine's
 * MoveNext back to its kickoff method through module symbols, then uses GetMethodGenericTypes and
 * GetEnclosingTypeForILFrame to render generic arguments. GetFrameRange returns the method's
 * source span from its sequence points. The injected properties are read only when IL frames get
 * their extra presentation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics.StringInterpolation;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Access.ReflectionEx;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils.CodeTextWriter;
using JetBrains.Platform.Interop.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.Utils;
using Mono.Debugging.Utils;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Win32.Frames;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using Debugger.Common.Utils;
using System.Diagnostics;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorStackFramePropertiesProvider : IStackFramePropertiesProvider<ICorFrame>, IStackFrameExtensionProvider<ICorFrame>
  {
    private readonly CorDebuggerSession mySession;
    private readonly CorExternalCodeInfoProvider myExternalCodeInfoProvider;

    /// <summary>
    /// Assigned by injection after construction. Only the IL branch of CreateFrameProperties reads
    /// it, to build the extra presentation.
    /// </summary>
    [Injected]
    public PrioritizedMembersManager PrioritizedMembersManager { get; protected internal set; }

    /// <summary>
    /// Compared against the retrieved state machine's state to set the finished flag for await
    /// frames.
    /// </summary>
    private const int StateMachineState_FinishedState = -2;

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServicesFacade { get; protected internal set; }

    public CorStackFramePropertiesProvider([NotNull] CorDebuggerSession session, [NotNull] CorExternalCodeInfoProvider externalCodeInfoProvider)
    {
      mySession = session;
      myExternalCodeInfoProvider = externalCodeInfoProvider;
    }

    /// <summary>
    /// This is a type test, so any StackFrame&lt;ICorFrame&gt;, including derived types, is
    /// accepted, and other IStackFrame implementations are not.
    /// </summary>
    public bool IsApplicable(IStackFrame<ICorFrame> frame) => frame is StackFrame<ICorFrame>;
    
    public IStackFrameProperties GetFrameProperties(IStackFrame<ICorFrame> frame, FramePropertiesCalculationOptions options)
    {
      return CreateFrameProperties(mySession, frame, frame.Index, options.SymbolsSourceType);
    }

    /// <summary>
    /// Yields one extension holding the current native instruction address, but only in a
    /// mixed-mode session and only when the underlying frame exposes ICorDebugNativeFrame.
    /// Otherwise it yields an empty array.
    /// </summary>
    public IEnumerable<IStackFrameExtension> GetFrameExtensions(IStackFrame<ICorFrame> frame)
    {
      ICorDebugNativeFrame corDebugNativeFrame = null;

      // ReSharper disable once ConvertIfStatementToConditionalTernaryExpression
      if (mySession.IsMixedMode)
        corDebugNativeFrame = frame.Frame.GetCorDebugFrame()?.QueryInterfaceOrNull<ICorDebugNativeFrame>();

      if (corDebugNativeFrame == null)
        return Array.Empty<IStackFrameExtension>();

      var hr = ICorDebugFrameEx.GetFunction(corDebugNativeFrame).GetNativeCode(out var corDebugCode);
      switch (hr)
      {
        // This HRESULT returns no extension instead of reaching the assertion. Every other failing
        // HRESULT is asserted.
        case unchecked((int) 0x8013130A):
          return Array.Empty<IStackFrameExtension>();
        default:
          HResultsEx.AssertSucceeded(hr);
          break;
      }

      HResultsEx.AssertSucceeded(corDebugCode.GetAddress(out var functionAddress)); // Function address
      HResultsEx.AssertSucceeded(corDebugNativeFrame.GetIP(out var ip), "corDebugNativeCode.GetIP(&ip)");
      // The IP is an offset from the start of the function's native code. For example, code at
      // 0x1000 with IP 0x24 gives 0x1024.
      var currentInstruction = functionAddress + ip;
      return new[] {new CorMixedModeStackFrameExtension(currentInstruction)};
    }

    /// <summary>
    /// Starts from defaults that describe an unknown system frame, such as "[Unknown]" with no
    /// source. Each frame-type case overwrites only the values it can determine, so any value a
    /// case skips keeps its default.
    /// </summary>
    [NotNull]
    private StackFrameProperties CreateFrameProperties(
      CorDebuggerSession session,
      IStackFrame<ICorFrame> stackFrame,
      int index,
      SymbolsSourceType symbolsSourceType)
    {
      var frame = stackFrame.Frame;

      uint ip = 0;
      IManagedSymbolUrl url = null;
      int startLine = 0;
      int endLine = 0;
      int startColumn = 0;
      int endColumn = 0;
      string function = "[Unknown]";
      string module = "";
      string moduleName = "";
      string type = "";
      string namespaceName = "";

      // Careful with these flags! If they are calculated incorrectly, user code may not appear in call stack, be careful
      bool hiddenAttr = false;

      var origin = StackFrameOrigin.System;
      bool hasDebugInfo = false;

      bool isAwaitStateMachineFinished = false;
      bool isAwaitStateMachineMoveNextMethod = false;
      bool isIteratorStateMachineMoveNextMethod = false;

      // Read before the kickoff substitution below, so the token stored in the properties is
      // always this frame's own method token.
      uint methodToken = frame.GetFunctionTokenSafe();

      var corFrameType = frame.GetFrameType();
      var kind = StackFrameKind.Unknown;
      switch (corFrameType)
      {
        case ICorDebugFrameEx.CorFrameType.ILFrame:

          kind = StackFrameKind.IL;

          var corFunction = frame.GetFunction();
          var corModule = ICorDebugFunctionEx.GetModule(corFunction);
          moduleName = ICorDebugModuleEx.GetNameSafe(corModule);

          HResultsEx.AssertSucceeded(corFunction.GetToken(out var mdMethodDef),
            "corFunction.GetToken(&mdMethodDef)");

          var methodMetadata = session.GetMetadataForModule(corModule);
          if (methodMetadata != null)
          {
            var symbols = session.GetModuleSymbols(corModule);
            if (symbols != null)
            {
              // When the symbols name a kickoff method, the frame is presented under the kickoff
              // method's name and token instead of its own. A null method or kickoff leaves the
              // frame as it is.
              var kickoffMethod = symbols.GetMethod(mdMethodDef, symbolsSourceType)?.KickoffMethod;
              if (kickoffMethod != null)
              {
                // A kickoff method that is not an async MoveNext is treated as an iterator
                // MoveNext.
                if (CorDebugUtil.IsStateMachineMoveNextMethod(corFunction, session))
                {
                  isAwaitStateMachineMoveNextMethod = true;

                  // Exception-trace frames never read the state machine, so for them stateMachine
                  // stays null and the finished flag stays false.
                  var canRetrieveStateMachine = !stackFrame.Frame.IsExceptionTrace;
                  var stateMachine = canRetrieveStateMachine
                    ? AsyncFrameEx.RetrieveStateMachine(stackFrame, session.EvaluationOptions, session.Logger)
                    : null;

                  if (stateMachine != null && stateMachine.GetState() == StateMachineState_FinishedState)
                  {
                    isAwaitStateMachineFinished = true;
                  }
                }
                else
                {
                  isIteratorStateMachineMoveNextMethod = true;
                }

                // Replacing the token makes the metadata lookup below resolve the kickoff method
                // rather than MoveNext.
                mdMethodDef = kickoffMethod.Value;
              }
            }

            // A token missing from the module's metadata throws instead of falling back to
            // "[Unknown]".
            var methodSpec = methodMetadata.GetMethodFromToken(new MetadataToken(mdMethodDef)) ??
                             throw new InvalidOperationException(
                               $"Method with token {mdMethodDef} is not found in module {methodMetadata}");
            var method = methodSpec.Method;

            // These are the frame's trailing type arguments that belong to the method. They are
            // used both for the rendered name and to trim the class arguments below.
            var methodTypeParameters = GetMethodGenericTypes(method, frame);

            function = FormatMethodWithGenericArguments(session, method, methodTypeParameters);

            if (isIteratorStateMachineMoveNextMethod)
            {
              // For example, an iterator method Items gives "Items()+MoveNext", or
              // "Items<int>()+MoveNext" if it is generic.
              function += "()+MoveNext";
            }

            var metadataType = CorMetadataUtil.GetMetadataType(
              GetEnclosingTypeForILFrame(corFunction, frame),
              session);

            // The state-machine class is nested inside the user's type, so it is replaced by its
            // declaring type. Because the enclosing type was built with all of the frame's type
            // parameters, the method's trailing ones are dropped. For example, with 3 arguments
            // and 1 method type parameter, the declaring type gets the first 2.
            if (isAwaitStateMachineMoveNextMethod || isIteratorStateMachineMoveNextMethod)
              if (metadataType is IMetadataClassType classType)
              {
                if (classType.Type.DeclaringType == null)
                {
                  // With no declaring type, it only logs a warning and keeps rendering the nested
                  // state-machine type.
                  session.Logger.Warn(
                    $"Async function declaringType ({classType.RenderToCSharp()}) has declaringType == null");
                }
                else
                {
                  var genericArguments =
                    metadataType.GetGenericArgumentsForType();
                  metadataType = MetadataTypeFactory.CreateClassType(
                    classType.Type.DeclaringType!,
                    genericArguments.Take(genericArguments.Length - methodTypeParameters.Count).ToArray()
                  );
                }
              }

            type = metadataType.RenderToCSharp(true);

            if (metadataType is IMetadataClassType metadataClassType)
              namespaceName = metadataClassType.Type.NamespaceName;


            // Line and column, document URL, IL offset, the DebuggerHidden flag and origin are set
            // only when a sequence point is found. Without one, origin stays System.
            var sp = FrameUtil.GetSequencePoint(frame, symbols, symbolsSourceType, useBinaryOffset: true);
            if (sp != null)
            {
              startLine = sp.StartLine;
              startColumn = sp.StartColumn;
              endLine = sp.EndLine;
              endColumn = sp.EndColumn;
              url = sp.Document.Url;
              ip = (uint) sp.Offset;
              hiddenAttr = method.HasAttributeOfTypes(typeof(DebuggerHiddenAttribute));
              origin = FrameUtil.GetFrameOrigin(frame, sp, hiddenAttr, myExternalCodeInfoProvider);
            }
          }

          // Every IL frame gets "Managed" and hasDebugInfo = true, even when metadata or a
          // sequence point was not found.
          module = "Managed";
          hasDebugInfo = true;
          break;

        case ICorDebugFrameEx.CorFrameType.NativeFrame:
          origin = StackFrameOrigin.System;

          // A frame that reports the native type but does not implement ICorNativeFrame throws.
          // Its IP is the raw native IP, not an IL offset.
          var nativeFrame = frame as ICorNativeFrame ??
                       throw new ArgumentException(
                         $"Inconsistent frame type: {corFrameType} for frame {frame.GetType().Name}"
                       );
          ip = nativeFrame.GetIP();
          function = "[Native frame]";
          module = "Native";
          break;

        case ICorDebugFrameEx.CorFrameType.InternalFrame:
          origin = StackFrameOrigin.System;

          var internalFrame = frame as ICorInternalFrame ??
                       throw new ArgumentException(
                         $"Inconsistent frame type: {corFrameType} for frame {frame.GetType().Name}"
                       );
          // Internal frame types not listed here keep the "[Unknown]" function name.
          switch (internalFrame.GetInternalFrameType())
          {
            case CorDebugInternalFrameType.STUBFRAME_M2U:
              function = "[Managed to Native Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_U2M:
              function = "[Native to Managed Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_LIGHTWEIGHT_FUNCTION:
              function = "[Lightweight Method Call]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_APPDOMAIN_TRANSITION:
              function = "[Application Domain Transition]";
              break;
            case CorDebugInternalFrameType.STUBFRAME_FUNC_EVAL:
              function = "[Function Evaluation]";
              break;
          }

          break;
        default:
          origin = StackFrameOrigin.System;
          break;
      }

      var sourceLink = new SourceLocation(function, url, startLine, startColumn, endLine, endColumn);
      var frameProperties = new StackFrameProperties(origin, sourceLink, ip, module,
        isAwaitStateMachineMoveNextMethod, isAwaitStateMachineFinished, isIteratorStateMachineMoveNextMethod,
        frame.IsExceptionTrace, hiddenAttr, hasDebugInfo, moduleName, function, type, namespaceName,
        kind, includeCallSiteInfo: true, token: methodToken);

      // Only IL frames get extra presentation parts. This needs both injected properties and a
      // stack frame that implements IStackFrameInternal.
      if (kind == StackFrameKind.IL)
      {
        var framePresentationParts = FrameValuesUtil.GetFrameExtraPresentation((IStackFrameInternal) stackFrame, PrioritizedMembersManager, ValueServicesFacade);
        frameProperties.ExtraPresentation = framePresentationParts;
      }


      return frameProperties;
    }

    /// <summary>
    /// Without generic arguments this returns the bare name. Otherwise each argument is rendered as
    /// C# and joined with ", ". For example, Map with two arguments A and B gives "Map&lt;A,
    /// B&gt;".
    /// </summary>
    private static string FormatMethodWithGenericArguments(
      CorDebuggerSession session,
      IMetadataMethod method,
      IList<ICorDebugType> genericArguments)
    {
      if (genericArguments.IsEmpty())
      {
        return method.Name;
      }

      return method.Name + "<" +
             string.Join(
               ", ",
               from type in genericArguments
               let t = CorMetadataUtil.GetMetadataType(type, session)
               select t.RenderToCSharp()
             ) + ">";
    }

    /// <summary>
    /// Returns null when the function, the module's symbols or the method cannot be found. It uses
    /// the frame's own token, with no kickoff mapping, so state-machine frames report the MoveNext
    /// range.
    /// </summary>
    public PositionSpan? GetFrameRange(IStackFrame<ICorFrame> frame, FramePropertiesCalculationOptions options)
    {
      ICorDebugFunction corDebugFunction = frame.Frame.GetFunctionSafe();
      if (corDebugFunction == null)
        return null;

      var module = ICorDebugFunctionEx.GetModule(corDebugFunction);
      var token = ICorDebugFrameEx.GetToken(corDebugFunction);
      var method = mySession.GetModuleSymbols(module)?.GetMethod(token, options.SymbolsSourceType);
      return method?.SequencePoints.GetMethodRange();
    }

    /// <summary>
    /// Builds the frame's class as a parameterized type, using all of the frame's type parameters,
    /// including any that belong to the method. A failed GetClass is asserted before the IL-frame
    /// check, and a non-IL frame throws.
    /// </summary>
    public ICorDebugType GetEnclosingTypeForILFrame([NotNull] ICorDebugFunction function, ICorFrame frame)
    {
      HResultsEx.AssertSucceeded(function.GetClass(out var corDebugClass), "framefunction.GetClass(out cls)");

      var corFrame = frame as ICorIlFrame2;
      if (!(frame is ICorIlFrame2))
        throw new InvalidOperationException("Should have been an IL Frame at this point.");
      
      var corDebugTypes = corFrame.EnumerateTypeParameters();
      var paramTypes = corDebugTypes.ToArray();
      return ICorDebugClassEx.GetParameterizedType(corDebugClass, CorElementType.ELEMENT_TYPE_CLASS, paramTypes);
    }

    /// <summary>
    /// Returns the last N type parameters of the frame, where N is the method's type parameter
    /// count. With 3 frame parameters and N = 1, only index 2 is taken. When N is 0 the loop starts
    /// at Count and adds nothing. When N exceeds the frame's count the start is negative and the
    /// list is empty. Frames without ICorIlFrame2 get a shared empty list.
    /// </summary>
    public IList<ICorDebugType> GetMethodGenericTypes([NotNull] IMetadataMethod method, [NotNull] ICorFrame frame)
    {
      // ICorFrame for IL frame has methods from ICorIlFrame2
      if (!(frame is ICorIlFrame2 corFrame))
        return EmptyList<ICorDebugType>.InstanceList;
      var corDebugTypes = corFrame.EnumerateTypeParameters();

      var res = new List<ICorDebugType>();
      var methodTypeParams = method.TypeParameters.Length;
      for (var i = corDebugTypes.Count - methodTypeParams; i >= 0 && i < corDebugTypes.Count; i++)
      {
        res.Add(corDebugTypes[i]);
      }

      return res;
    }
  }
}
