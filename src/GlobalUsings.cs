// DebuggerOptions.DebugKind names the enum in the framework's Mono.Debugging.Client.DebuggerOptions namespace.
global using DebuggerOptions = Mono.Debugging.Client.DebuggerOptions;
