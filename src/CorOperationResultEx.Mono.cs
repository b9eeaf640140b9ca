/*
 * Turns an evaluation result that holds a thrown exception into an
 * EvaluatorExceptionThrownException and passes any other result back unchanged. The exception is
 * named by its exact runtime type, which is resolved to metadata and formatted CLR style. For a
 * COM-backed class type, the first COM interface is named when the type has one. A null type gives
 * an empty name.
 */
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Utils;

namespace Mono.Debugging.Win32
{
    public static class CorOperationResultEx
    {
        /// <summary>
        /// If the OperationResult is an Exception, throws a EvaluatorExceptionThrownException, otherwise returns the OperationResult unchanged
        /// </summary>
        public static OperationResult<ICorValue> ThrowIfException(this OperationResult<ICorValue> operationRes, CorDebuggerSession session)
        {
            if (!operationRes.ResultIsException)
                return operationRes;

            var typeName = GetTypeName(session, operationRes.Result.Value.GetExactType());
            throw new EvaluatorExceptionThrownException<ICorValue>(operationRes.Result, typeName);
        }

        public static string GetTypeName(CorDebuggerSession corDebuggerSession, ICorDebugType type)
        {
            if (type == null)
                return string.Empty;

            var metadataType = CorMetadataUtil.GetMetadataType(type, corDebuggerSession);
            if (metadataType is IMetadataClassType classType && classType.Type is ComMetadataTypeInfo com)
            {
                // When the COM type lists interfaces, only the first one is used; otherwise the
                // class itself is formatted.
                if (!com.ComInterfaces.IsEmpty())
                    return MetadataUtil.FormatTypeNameClrStyle(com.ComInterfaces.First());
                return MetadataUtil.FormatTypeNameClrStyle(metadataType);
            }
            return MetadataUtil.FormatTypeNameClrStyle(metadataType);
        }
    }
}
