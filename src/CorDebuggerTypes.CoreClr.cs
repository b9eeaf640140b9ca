/*
 * Debugger types for CoreCLR: a base with a protected constructor and two subclasses, UWP and
 * generic, each exposed as a single shared Instance.
 */
namespace Mono.Debugging.Win32 {
  public class CoreClrDebuggerType : CorDebuggerType {
    protected CoreClrDebuggerType() { }
  }

  public class UWPCoreClrDebuggerType : CoreClrDebuggerType {
    public static readonly UWPCoreClrDebuggerType Instance = new UWPCoreClrDebuggerType();

    protected UWPCoreClrDebuggerType() { }
  }

  public class GenericCoreClrDebuggerType : CoreClrDebuggerType {
    public static readonly GenericCoreClrDebuggerType Instance = new GenericCoreClrDebuggerType();

    protected GenericCoreClrDebuggerType() { }
  }
}
