/*
 * Builds the list of calls that smart step-into can offer from the current source line of a
 * stopped thread. It reads the IL offset of the active frame and finds the sequence point at that
 * offset and the one after it. It then walks the IL between the two and resolves each call,
 * callvirt and newobj target through the module's metadata. Finally it picks the element the
 * thread is at or next to reach. GetDecodeContext supplies the generic context of the containing
 * method, which is used to resolve those targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.Utils;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Utils;
using JetBrains.Diagnostics.StringInterpolation;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Debugger.CorApi.ComInterop;
using Debugger.Common.ManagedSymbols;
using JetBrains.Metadata.Access;


namespace Mono.Debugging.Win32
{
    [DebuggerSessionComponent(typeof(CorDebuggerType))]
    public class CorSmartStepIntoProvider : SmartStepIntoProvider
    {
        private readonly CorDebuggerSession mySession;

        public CorSmartStepIntoProvider(ILogger logger, CorDebuggerSession session) :
            base(logger, session.ExpressionRangeProvider)
        {
            mySession = session;
        }

        public override SmartStepIntoInfo GetSmartStepIntoInfo(long threadId)
        {
            var managedThread = mySession.ThreadsManager.GetThreadById(threadId) ??
                                throw new InvalidOperationException($"No thread with id {threadId}");
            var (activeIlFrame, managedMethod) = ICorDebugThreadUtil.GetActiveFrameInformation(
                managedThread.Thread.CorDebugThread, mySession);

            // GetIP yields the IL offset and how well it maps to IL; only exact and approximate
            // mappings build a list, and any other result falls through to return null.
            HResultsEx.AssertSucceeded(activeIlFrame.GetIP(out uint ip, out CorDebugMappingResult mappingResult),
                $"{nameof(activeIlFrame)}.GetIP(&{nameof(ip)}, &{nameof(mappingResult)})");

            switch (mappingResult)
            {
                case CorDebugMappingResult.MAPPING_APPROXIMATE:
                case CorDebugMappingResult.MAPPING_EXACT:
                    var currentSequencePoint = managedMethod.GetCurrentSequencePoint(ip);
                    if (currentSequencePoint == null)
                        return null;

                    // The check on the document can cancel smart step-into for the whole line
                    // before any IL is read.
                    if (ShouldBreakSmartStepIntoListBuilding(currentSequencePoint.Document))
                        return null;

                    var nextSequencePoint = managedMethod.GetNextSequencePoint(currentSequencePoint);
                    if (nextSequencePoint == null)
                        return null;

                    var corDebugFunction = activeIlFrame.GetFunction();
                    var corDebugModule = corDebugFunction.GetModule();

                    // Without metadata internals for the module no call token can be resolved, so
                    // null is returned.
                    var internals = mySession.AppDomainsManager.GetOrCreateModuleInfo(corDebugModule).Metadata
                        ?.MetadataAssembly?.Internals;
                    if (internals == null)
                        return null;

                    var containingMethod = internals.GetMethodFromToken((MetadataToken) managedMethod.Token);

                    var begin = (uint) currentSequencePoint.Offset;
                    // If the next sequence point does not come after the current one, -1 cast to
                    // uint gives the largest uint as the end. For example, begin 0x20 and next
                    // 0x10 give an end of 0xFFFFFFFF.
                    var end = (uint) (nextSequencePoint.Offset > begin ? nextSequencePoint.Offset : -1);
                    var decodeContext = GetDecodeContext(internals, (MetadataToken) managedMethod.Token, Logger);

                    var elements = new List<SmartStepIntoElement>();
                    // Only the three calling opcodes make elements; every other instruction is
                    // passed over.
                    foreach (var instr in corDebugFunction.EnumerateILInstructions(begin, end))
                    {
                        switch (instr.Code.Value)
                        {
                            case OpcodeValue.Call:
                            case OpcodeValue.CallVirt:
                            case OpcodeValue.NewObj:
                                try
                                {
                                    var callToken = (MetadataToken) instr.Operand;
                                    var method = internals.GetMethodFromToken(callToken, decodeContext);
                                    if (method == null)
                                        continue;

                                    // A single callee that trips the check cancels the whole list,
                                    // not just that entry.
                                    if (ShouldBreakSmartStepIntoListBuilding(method))
                                        return null;

                                    // Targets that fail the specification check are left out
                                    // without ending the walk.
                                    if (!MetadataUtil.VerifyMethodSpecification(method))
                                        continue;

                                    var element = SmartStepIntoElement.FromMethodSpecification(method, instr.Offset);
                                    elements.Add(element);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e);
                                }

                                break;
                        }
                    }

                    var ipCopy = ip;
                    // The current element is the first call at or after the IP. With calls at
                    // offsets 2, 8 and 15, an IP of 8 gives index 1, and an IP of 20 finds none,
                    // so the index becomes Count (3).
                    var currentElement = elements.FirstOrDefault(el => el.Offset >= ipCopy);
                    var index = currentElement != null ? elements.IndexOf(currentElement) : elements.Count;

                    // With an approximate mapping the index moves one element forward unless it is
                    // already at or past the last element. With calls at 2, 8 and 15 and an
                    // approximate IP of 5, index 1 becomes 2.
                    if (mappingResult == CorDebugMappingResult.MAPPING_APPROXIMATE && index < elements.Count - 1)
                        index++;

                    CustomizeSmartStepIntoElements(elements, currentSequencePoint);

                    // The list is handed to the customization step after the index is chosen, so
                    // that index refers to the list as it was built.
                    return new SmartStepIntoInfo(index, -1, elements, managedMethod.Token, containingMethod?.Method?.Name, end);
            }

            return null;
        }

        /// <summary>
        /// Returns null, with a logged error, when the token names no method or the lookup throws.
        /// The result is passed to GetMethodFromToken for call operands.
        /// </summary>
        public static TypeDecodeContext GetDecodeContext(IMetadataAssemblyInternals metadata,
            MetadataToken contextMethod, ILogger logger)
        {
            try
            {
                var method = metadata.GetMethodFromToken(contextMethod)?.Method;
                if (method == null)
                {
                    logger.Error($"Could not found metadata method for token: {contextMethod}");
                    return null;
                }

                return TypeDecodeContext.CreateContextFromMethod(method);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failed to get type decode context for token: {contextMethod}");
                return null;
            }
        }
    }
}
