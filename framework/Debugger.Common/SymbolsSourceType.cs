/*
 * Combinable symbol-source flags, with Default being Native plus File (value 5), plus a
 * line/column span record.
 */
using System;

namespace Debugger.Common
{
  [Flags]
  public enum SymbolsSourceType
  {
    Native = 1,
    IL = 2,
    File = 4,
    ExternalSource = 8,
    DecompiledSource = 16,
    Default = Native | File
  }
}

namespace Debugger.Common.Ranges
{
  public readonly record struct PositionSpan(int StartLine, int StartColumn, int EndLine, int EndColumn);
}
