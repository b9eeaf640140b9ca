/*
 * Steps by the current sequence point and then decides what to do once a step lands. TryStep arms
 * the thread's stepper with the current sequence point's range, or with an empty range list when
 * none is known, and resumes the process. When the step completes, TryStepComplete looks at where
 * execution stopped and either stops there or asks for a further step, step out or continue.
 * Landings it passes through include a missing frame, a method without a sequence point, filtered
 * properties and operators, locations whose source file does not exist, and hidden sequence
 * points. Step out is not handled here.
 */
using System;
using System.Linq;
using Debugger.Common;
using Debugger.Common.ManagedSymbols;
using Debugger.Common.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Diagnostics;
using JetBrains.Metadata.Debug;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using JetBrains.Util.Logging;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Steppers;
using Mono.Debugging.Evaluation;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Processes;
using Mono.Debugging.Win32.Threads;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.Steppers.Impl
{
    [DebuggerSessionComponent(typeof(CorDebuggerType))]
    public class SequencePointsStepper : IAdditionalStepper<ICorThread, CorStepContext>,
                                         IStepHandler<ICorThread, CorAfterStepState, CorStepContext>
    {
        private static readonly ILogger myLogger = Logger.GetLogger<SequencePointsStepper>();
        private readonly CorDebuggerSession mySession;

        /// <summary>
        /// Lower than SingleThreadStepper's 5000; how the two priorities are ordered is decided by
        /// the code that runs the handlers.
        /// </summary>
        public int Priority => 50;

        public SequencePointsStepper(
            CorDebuggerSession session,
            CorStepper corStepper)
        {
            mySession = session;
        }

        public bool TryStepInto(
            CorStepContext stepContext)
        {
            return TryStep(stepContext, true);
        }

        public bool TryStepOver(
            CorStepContext stepContext)
        {
            return TryStep(stepContext, false);
        }

        public bool TryStep(CorStepContext stepContext, bool isInto)
        {
            myLogger.Trace($"Trying to step ({nameof(isInto)} = {isInto})");

            // The default range is used only for the trace below; the branch further down still
            // checks CurrentSequencePoint for null.
            var range = stepContext.CurrentSequencePoint ?? default;
            myLogger.Trace($"Current sequence point: {range.startOffset}, {range.endOffset}");
            myLogger.Trace($"Current method: {stepContext.Method}");

            if (stepContext.CurrentSequencePoint != null)
                stepContext.Stepper.StepRange(isInto, new [] { range });
            else
            {
                myLogger.Trace($"Unable to evaluate step range.");
                stepContext.Stepper.StepRange(isInto, Array.Empty<COR_DEBUG_STEP_RANGE>());
            }

            // Resumes execution after the stepper is armed; returning true reports that this
            // stepper took the step.
            mySession.ThreadsManager.ContinueWithTimeStamp();

            return true;
        }

        public StepHandleResult TryStepComplete(CorAfterStepState state, ThreadSteppingState steppingState)
        {
            myLogger.Trace("Trying to handle step complete event");
            myLogger.Trace($"Current state: Method = {state.Method}");

            var reason = state.StepReason;
            // Derived from how the step landed, not from the command that was requested: true only
            // when execution arrived by entering a call (STEP_CALL).
            var isInto = reason == CorDebugStepReason.STEP_CALL;

            var frame = state.Frame;
            // In mixed mode a null frame stops execution where it is; otherwise a null frame is an
            // error.
            if (frame == null)
            {
                if (mySession.IsMixedMode)
                {
                    return StepHandleResult.ContinueBreaking;
                }

                throw new InvalidOperationException("corDebugFrame is null");
            }

            var module = frame.GetFunction().GetModule();
            var moduleInfo = mySession.AppDomainsManager.TryGetModuleInfo(module);
            // The symbol sources to search depend on the step reason and the external source
            // option; see GetSymbolsTypeForStep.
            var stepSymbolsSourceType = GetSymbolsTypeForStep(mySession.Options.EnableExternalSourceDebug, reason);

            var sequencePoint = frame.GetSequencePoint(moduleInfo?.Symbols, stepSymbolsSourceType, false);
            if (sequencePoint == null)
            {
                myLogger.Trace("Can't get sequence point for current frame");

                var methodInfo = frame.GetFunction().GetMethodInfo(mySession);
                // A method that implements other methods gets no stop of its own: a landing by
                // call auto-steps into it, any other landing steps in.
                if (methodInfo?.Method?.ImplementedMethods.Count > 0)
                {
                    myLogger.Trace($"There're several implemented methods:{Environment.NewLine}{string.Join(Environment.NewLine, methodInfo.Method.ImplementedMethods)}");
                    myLogger.Trace($"Doing auto step into");
                    return isInto ? StepHandleResult.AutoStepInto : StepHandleResult.StepInto;
                }
                // For a method named Invoke, a landing by call auto-steps in, STEP_NORMAL steps on
                // and lets execution continue, and STEP_RETURN steps over.
                if (IsProxyMethodCall(methodInfo?.Method))
                {
                    if(isInto)
                        return StepHandleResult.AutoStepInto;
                    if(reason != CorDebugStepReason.STEP_RETURN)
                        return StepHandleResult.StepAndContinueExecution;
                    return StepHandleResult.StepOver;
                }
                
                myLogger.Trace("Failed to find appropriate sequence point, step out");
                // Without a usable sequence point, a landing by call leaves the method and any
                // other landing steps over.
                return isInto ? StepHandleResult.StepOut : StepHandleResult.StepOver;
            }

            // Skips a property accessor or operator entered by a call when the option to step over
            // them is on, or when the method is compiler generated even with the option off.
            if ((mySession.Options.StepOverPropertiesAndOperators || MetadataUtil.IsCompilerGenerated(state.MethodInfo))
                && MetadataUtil.IsPropertyOrOperatorMethod(state.MethodInfo)
                && isInto)
            {
                myLogger.Trace("StepOverPropertiesAndOperators, or is compiler generated method or property, step out");
                return StepHandleResult.StepOut;
            }

            if (!sequencePoint.Document.Url.Exists())
            {
                if (sequencePoint.Document.Origin != DebugDataOrigin.None)
                {
                    return isInto ? StepHandleResult.StepOut : StepHandleResult.StepOver;
                }

                if (!mySession.Options.EnableExternalSourceDebug)
                {
                    myLogger.Trace($"Current location doesn't exist: {sequencePoint.Document.Url}, ignoring missing source file locations and external source debug is disabled");
                    return isInto ? StepHandleResult.StepOut : StepHandleResult.StepOver;
                }

                if (moduleInfo != null && !moduleInfo.Symbols.DecompiledSourcesEnabled())
                {
                    var sourcesAreaSequencePoint = frame.GetSequencePoint(moduleInfo.Symbols, SymbolsSourceType.ExternalSource, false);
                    if (sourcesAreaSequencePoint == null || !sourcesAreaSequencePoint.Document.Url.Exists())
                    {
                        return isInto ? StepHandleResult.StepOut : StepHandleResult.StepOver;
                    }
                }
            }

            // Hidden points are not shown to the user: normal and return landings step on and
            // continue, a landing by call steps in, and any other reason stops with a warning.
            if (sequencePoint.IsHidden)
            {
                myLogger.Trace("Stepping over hidden sequence points");

                switch (reason)
                {
                    case CorDebugStepReason.STEP_NORMAL:
                    case CorDebugStepReason.STEP_RETURN:
                        return StepHandleResult.StepAndContinueExecution;
                    case CorDebugStepReason.STEP_CALL:
                        return StepHandleResult.StepInto;
                    default:
                        myLogger.Warn($"Unexpected type of {nameof(CorDebugStepReason)}: {reason}");
                        return StepHandleResult.ContinueBreaking;
                }
            }

            return StepHandleResult.ContinueBreaking;
        }

        private bool IsProxyMethodCall(IMetadataMethod methodInfoMethod)
        {
            if (methodInfoMethod == null) return false;

            // Only the method name is checked, so any method named Invoke counts.
            return methodInfoMethod.Name == "Invoke";
        }

        /// <summary>
        /// Always false, so a step out is left to other steppers.
        /// </summary>
        public bool TryStepOut(CorStepContext context) => false;

        private SymbolsSourceType GetSymbolsTypeForStep(bool isExternalSourceDebugEnabled, CorDebugStepReason stepReason)
        {
            var isSingleSteppingComplete = stepReason == CorDebugStepReason.STEP_RETURN ||
                                           stepReason == CorDebugStepReason.STEP_CALL;

            return isSingleSteppingComplete && isExternalSourceDebugEnabled
                ? SymbolsSourceType.DecompiledSource | SymbolsSourceType.Default
                : SymbolsSourceType.Default;
        }
    }
}
