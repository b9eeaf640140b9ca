/*
 * Renders stack traces as text for the Cor debugger backend. AppendStackTraceFromExceptionValue
 * walks the call stack recorded in an exception object, and AppendCorStack walks the live frames
 * of a thread. Both format each frame through AppendStackFrame and pass a callback that adds the
 * "file:line" part from symbols. For recorded exception frames, GetILOffsetOfExceptionFrame maps
 * the native IP back to an IL offset through the IL-to-native map.
 * GetException_EndStackTraceFromPreviousThrow picks the separator line written after a foreign
 * exception frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Debugger.Common.Utils;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Diagnostics.StringInterpolation;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Logging;
using Mono.Debugging.Client;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Debugee;
using Mono.Debugging.Evaluation.NewGen.VirtualExecution;
using Mono.Debugging.MetadataLite.API;
using Mono.Debugging.MetadataLite.API.Formatting;
using Mono.Debugging.MetadataLite.JetMetadataLite;
using Mono.Debugging.ModuleSymbols;
using Mono.Debugging.Win32.CorDebugThreadTools;
using Mono.Debugging.Win32.Frames;
using Mono.Debugging.Win32.Utils;
using SharpGen.Runtime;
using SymbolsSourceType = Debugger.Common.SymbolsSourceType;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  public static class ExceptionsEx
  {
    private static readonly ILogger ourLog = Logger.GetLogger(typeof(ExceptionsEx));

    private readonly struct SrcLocation(string fileName, int line)
    {
      public readonly string FileName = fileName;
      public readonly int Line = line;
    }

    /// <summary>
    /// Gets a source location for a frame recorded in an exception. Without a symbol method it
    /// gives null, meaning no location. Once symbols exist, any failure throws
    /// NotImplementedException, which escapes AppendStackTraceFromExceptionValue.
    /// </summary>
    [CanBeNull]
    private static SrcLocation? GetFrameSrcLocation(
      [CanBeNull] Debugger.Common.ManagedSymbols.IManagedSymbolMethod managedSymbolMethod,
      CorDebugExceptionObjectStackFrame frame)
    {
      if (managedSymbolMethod == null)
        return null;
      var (offsetForThrow, _) = GetILOffsetOfExceptionFrame(frame);
      if (offsetForThrow == -1)
        throw new NotImplementedException("Can not determine IL offset to fill exception stack trace");
      // SingleOrDefault throws if the method spans more than one document, and gives null, then
      // NotImplementedException, if it has none.
      string originUrl = managedSymbolMethod.Documents.SingleOrDefault()?.Url.OriginUrl;
      if (originUrl == null)
        throw new NotImplementedException("Can't get origin url to fill exception value");
      var sequencePoint = managedSymbolMethod.GetCurrentSequencePoint(Convert.ToUInt32(offsetForThrow))
        ?? throw new NotImplementedException("Can't get the current sequence point");
      return new(originUrl, sequencePoint.StartLine);
    }

    /// <summary>
    /// Gets a source location for a live frame from the frame's own sequence point. Null means no
    /// location is appended.
    /// </summary>
    private static SrcLocation? GetFrameSrcLocation(
      CorDebuggerSession session, ICorDebugFrame frame, DebugKind debugKind)
    {
      var corFrame = frame.ToCorFrame(debugKind);
      var function = corFrame.GetFunction();
      var module = function.GetModule();
      var moduleSymbols = session.GetModuleSymbols(module);
      var sequencePoint = corFrame.GetSequencePoint(moduleSymbols, SymbolsSourceType.Native, true);
      if (sequencePoint == null)
        return null;
      return new(sequencePoint.Document.Url.OriginUrl, sequencePoint.StartLine);
    }

    /// <summary>
    /// Both values are IL offsets: the start of the mapping entry holding
    /// the native IP and the start of the next entry. Each is -1 when it can't be found.
    /// </summary>
    public static (int offset, int nextOffset) GetILOffsetOfExceptionFrame(CorDebugExceptionObjectStackFrame frame)
    {
      int offset = -1;
      int nextOffset = -1;
      // The methodDef token is resolved in the module recorded with the exception frame. Failures
      // are logged and reported as (-1, -1).
      HResults hr = (HResults)frame.pModule.GetFunctionFromToken(frame.methodDef, out ICorDebugFunction func);
      if (HResultsEx.Failed(hr))
      {
        ourLog.Warn(HResultHelpers.GetFullMessageForHr(hr));
        return (-1, -1);
      }

      hr = (HResults)func.GetNativeCode(out ICorDebugCode codeBlock);
      if (HResultsEx.Failed(hr))
      {
        ourLog.Warn(HResultHelpers.GetFullMessageForHr(hr));
        return (-1, -1);
      }

      codeBlock.GetAddress(out ulong methodStartAddr).AssertSucceeded();
      codeBlock.GetSize(out uint methodSize).AssertSucceeded();

      // check that we have a sane ip address
      var methodEndAddr = methodStartAddr + methodSize;
      // An IP outside [start, start + size) gives (-1, -1). Example: start 0x1000 and size 0x40
      // accept IPs 0x1000 to 0x103F only.
      if (!(methodStartAddr <= frame.ip && methodEndAddr > frame.ip))
        return (offset, nextOffset);

      var currentOffset = frame.ip - methodStartAddr;
      // Two-call pattern: the first call with a null buffer only reports the entry count, and the
      // second fills an array of that size.
      codeBlock.GetILToNativeMapping(0, out uint correctSize, null).AssertSucceeded();
      var mapping = new COR_DEBUG_IL_TO_NATIVE_MAP[correctSize];
      codeBlock.GetILToNativeMapping(correctSize, out correctSize, mapping).AssertSucceeded();
      // The linear scan stops at the first entry covering the offset. If none covers it, offset
      // stays -1.
      for (var i = 0; i < mapping.Length; i++)
      {
        // The end bound is exclusive, so an IP exactly on a boundary matches the later entry.
        // With entries IL 0 (native 0-10) and IL 5 (native 10-20), IP offset 10 gives (5, ...).
        if (mapping[i].nativeStartOffset <= currentOffset && mapping[i].nativeEndOffset > currentOffset)
        {
          offset = (int)mapping[i].ilOffset;
          // The last entry has no successor, so nextOffset stays -1.
          if (i + 1 >= mapping.Length)
            break;
          nextOffset = (int)mapping[i + 1].ilOffset;
          break;
        }
      }

      return (offset, nextOffset);
    }

    public static StringBuilder AppendStackTraceFromExceptionValue(
      this StringBuilder stringBuilder, CorDebuggerSession corDebuggerSession, ICorDebugValue exceptionObjectReference, bool ignoreHidden = true)
    {
      // Any failing step of QI to a reference, dereference, then QI to the exception-object
      // interface throws ArgumentException.
      if (exceptionObjectReference.QI<ICorDebugReferenceValue>()?.Dereference().QI<ICorDebugExceptionObjectValue>() is not { } exceptionObjectValue)
        throw new ArgumentException("Can't acquire exception info as ICorDebugExceptionObjectValue interface");

      exceptionObjectValue.EnumerateExceptionCallStack(out var callStackEnum).AssertSucceeded();
      // The frames are listed up front so the last index is known for the newline handling in
      // AppendStackFrame.
      var frames = callStackEnum.ToList();
      for (int i = 0; i < frames.Count; i++)
      {
        var frame = frames[i];
        var methodMetadata = CorMetadataUtil.GetMetadataMethod(corDebuggerSession, frame.pModule, frame.methodDef) ??
                             throw new InvalidOperationException("Can't get method metadata");
        // Frames marked StackTraceHidden are skipped by default. With ignoreHidden false they are
        // kept and prefixed "[H] ".
        if (methodMetadata.HasCustomAttribute("System.Diagnostics.StackTraceHiddenAttribute"))
        {
          if (ignoreHidden)
            continue;
          stringBuilder.Append("[H] ");
        }

        AppendStackFrame(stringBuilder, corDebuggerSession, methodMetadata, i == frames.Count - 1, frame.isLastForeignExceptionFrame.ToBool(), sb =>
        {
          // Symbols come from IL-sourced module info, if it exists. A missing module info or
          // symbol method gives null, so no location is written.
          var symbols = corDebuggerSession.AppDomainsManager.TryGetModuleInfo(frame.pModule)?.Symbols;
          var managedSymbolMethod = symbols?.GetMethod(frame.methodDef, SymbolsSourceType.IL);
          var location = GetFrameSrcLocation(managedSymbolMethod, frame);
          if (location.HasValue)
          {
            var srcLocation = location.GetValueOrDefault();
            sb.Append(' ');
            var resString = ResourcesProvider.GetResourceString("StackTrace_InFileLineNumber");
            // The resource string takes the file name and line as its format arguments, filled in
            // with invariant culture.
            sb.AppendFormat(CultureInfo.InvariantCulture, resString, srcLocation.FileName, srcLocation.Line);
          }
        });
      }

      return stringBuilder;
    }


    /// <summary>
    /// Writes "   at &lt;method&gt;", lets the callback add the location, and ends the line unless
    /// this is the last frame. A foreign exception boundary then adds the separator.
    /// </summary>
    public static void AppendStackFrame(
      StringBuilder stringBuilder, CorDebuggerSession corDebuggerSession, IMetadataMethod methodMetadata, bool isLastFrame,
      bool isLastForeignExceptionFrame, Action<StringBuilder> appendLocation)
    {
      var declaringClass = methodMetadata.DeclaringType.ToClassType()!;
      var method = methodMetadata.ToLite(declaringClass).FormatAsStackTrace();
      stringBuilder.Append("   " + ResourcesProvider.GetResourceString("Word_At") + " " + method);
      appendLocation(stringBuilder);
      if (!isLastFrame)
        stringBuilder.AppendLine();

      if (!isLastForeignExceptionFrame)
        return;

      // On the last frame the separator gets a leading newline and no trailing one, so the whole
      // trace never ends in a newline.
      var separator = GetException_EndStackTraceFromPreviousThrow(corDebuggerSession);
      if (isLastFrame)
        stringBuilder.Append(Environment.NewLine + separator);
      else
        stringBuilder.AppendLine(separator);
    }

    /// <summary>
    /// When the debuggee's generation (.NET 5+ or older) matches this process's own runtime, the
    /// resource text is used as is. Otherwise one of the two known English wordings is swapped for
    /// the debuggee's, and any other, such as localized, text is kept. Example: an older debuggee
    /// under a .NET 5+ process gives the "where exception was thrown" form.
    /// </summary>
    private static string GetException_EndStackTraceFromPreviousThrow(CorDebuggerSession corDebuggerSession)
    {
      // Only TriState.Yes counts, so an unknown debuggee runtime is treated as older than .NET 5.
      bool isDebuggeeAtLeastNet5 = corDebuggerSession.DebugeeRuntime.IsDotNetCoreAtLeast(5) == TriState.Yes;
      // This describes the process running this code, not the debuggee.
      bool isNewRuntime = RuntimeInfo.IsRunningOnCore && Environment.Version.Major >= 5;
      string resourceString = ResourcesProvider.GetResourceString("Exception_EndStackTraceFromPreviousThrow");

      if (isDebuggeeAtLeastNet5 == isNewRuntime)
        return resourceString;

      if (resourceString != "--- End of stack trace from previous location where exception was thrown ---" &&
          resourceString != "--- End of stack trace from previous location ---")
        return resourceString;

      if (!isDebuggeeAtLeastNet5)
        return "--- End of stack trace from previous location where exception was thrown ---";
      return "--- End of stack trace from previous location ---";
    }

    /// <summary>
    /// Lists a live thread's frames, one per line, with "&gt;" before the selected frame and a
    /// space before the others. Null frames and frames without a function get placeholder text. A
    /// frame whose method metadata can't be found throws.
    /// </summary>
    public static StringBuilder AppendCorStack(
      this StringBuilder builder, CorDebuggerSession session,
      ICorStackWalker stackWalker, ICorDebugThread corDebugThread, [CanBeNull] ICorDebugFrame selectedFrame)
    {
      var corDebugFrames = stackWalker.Walk(corDebugThread);
      int i = 0;
      foreach (var corDebugFrame in corDebugFrames)
      {
        builder.Append(Equals(corDebugFrame, selectedFrame) ? ">" : " ");
        if (corDebugFrame == null)
        {
          builder.AppendLine("<Null frame>");
          i++;
          continue;
        }

        var corDebugFunction = corDebugFrame.GetFunctionSafe();
        if (corDebugFunction == null)
        {
          builder.AppendLine("<Can't get function>");
          i++;
          continue;
        }

        var corDebugModule = corDebugFunction.GetModule();
        var methodToken = corDebugFunction.GetToken();

        var methodMetadata = CorMetadataUtil.GetMetadataMethod(session, corDebugModule, methodToken) ??
                             throw new InvalidOperationException("Can't get method metadata");

        // i is the frame's index, null frames and frames without a function counted too.
        AppendStackFrame(builder, session, methodMetadata, i == corDebugFrames.Count - 1, false, sb =>
        {
          // The session's DebugKind decides how the raw frame is turned into a Cor frame before
          // its sequence point is read.
          var srcLocation = GetFrameSrcLocation(session, corDebugFrame, session.DebugKind);
          if (srcLocation != null)
          {
            var location = srcLocation.GetValueOrDefault();
            sb.Append(' ');
            var resString = ResourcesProvider.GetResourceString("StackTrace_InFileLineNumber");
            sb.AppendFormat(CultureInfo.InvariantCulture, resString, location.FileName, location.Line);
          }
        });
        i++;
      }

      // The last frame was written without a newline, so this line ends the block.
      builder.AppendLine();
      return builder;
    }
  }
}
