using JetBrains.Metadata.Reader.API;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorExceptionNamesUtil
  {
    // Nested types are written with '+' or '/' depending on the source; catchpoints compare with '.'.
    public static string NormalizeTypeName(this string typeName) => typeName.Replace('+', '.').Replace('/', '.');

    public static bool AreUserUnhandledExceptionsDisabled(this MethodSpecification method) =>
      method.Method?.HasCustomAttribute("System.Diagnostics.DebuggerDisableUserUnhandledExceptionsAttribute") == true;
  }
}
