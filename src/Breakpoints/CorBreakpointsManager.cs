using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.CorFunctionDeOptimizer;
using Mono.Debugging.Win32.Threads;

namespace Mono.Debugging.Win32.Breakpoints
{
  // A breakpoint at the start of a method named by its type and method name.
  public class MethodBreakpoint : BreakEvent
  {
    public MethodBreakpoint(string clrTypeName, string methodName, Action<ICorThread, ICorDebugBreakpoint, MethodBreakpoint> onHit)
    {
      ClrTypeName = clrTypeName;
      MethodName = methodName;
      OnHit = onHit;
    }

    public string ClrTypeName { get; }
    public string MethodName { get; }
    public Action<ICorThread, ICorDebugBreakpoint, MethodBreakpoint> OnHit { get; }
  }

  // Keeps the runtime breakpoints the session placed, with the break events they stand for.
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorBreakpointsManager : IBreakpointsManager
  {
    private readonly Dictionary<ICorDebugBreakpoint, BreakEvent> myBreakpoints = new();
    // Replaced, not changed, on each add: the runtime's callback thread reads it while the caller adds.
    private Catchpoint[] myCatchpoints = [];

    [Injected] public ICorFunctionDeOptimizeScheduler DeOptimizeScheduler { get; protected internal set; }

    public IEnumerable<Catchpoint> GetCatchpoints() => myCatchpoints;

    public void AddCatchpoint(Catchpoint catchpoint)
    {
      lock (myBreakpoints) myCatchpoints = [..myCatchpoints, catchpoint];
    }

    public void RemoveAll()
    {
      foreach (var breakpoint in myBreakpoints.Keys)
        breakpoint.Activate(false);
      myBreakpoints.Clear();
    }

    [CanBeNull]
    public BreakEvent GetBreakpoint(ICorDebugBreakpoint breakpoint) => myBreakpoints.GetValueOrDefault(breakpoint);

    // Places a breakpoint on every overload of the method; it goes away with the lifetime.
    public void AddMethodBreakpointForModule(Lifetime lifetime, string clrTypeName, string methodName,
      Action<ICorDebugFunctionBreakpoint> onCreated, Action<ICorThread, ICorDebugBreakpoint, MethodBreakpoint> onHit,
      CorModuleInfo moduleInfo)
    {
      var breakEvent = new MethodBreakpoint(clrTypeName, methodName, onHit);
      foreach (var token in FindMethods(moduleInfo.Path, clrTypeName, methodName))
      {
        var function = moduleInfo.Module.GetFunctionFromToken(token);
        function.CreateBreakpoint(out var breakpoint);
        // a method with a breakpoint runs unoptimized where the option asks for it
        DeOptimizeScheduler.DeOptimizeOrQueueUntilProcessSynchronized(function, moduleInfo);
        breakpoint.Activate(true);
        myBreakpoints[breakpoint] = breakEvent;
        onCreated(breakpoint);
        lifetime.OnTermination(() =>
        {
          myBreakpoints.Remove(breakpoint);
          breakpoint.Activate(false);
        });
      }
    }

    private static List<uint> FindMethods(string modulePath, string clrTypeName, string methodName)
    {
      var result = new List<uint>();
      using var pe = new PEReader(File.OpenRead(modulePath));
      var reader = pe.GetMetadataReader();
      foreach (var typeHandle in reader.TypeDefinitions)
      {
        var type = reader.GetTypeDefinition(typeHandle);
        if (ClrTypeName(reader, type) != clrTypeName)
          continue;
        foreach (var methodHandle in type.GetMethods())
          if (reader.GetString(reader.GetMethodDefinition(methodHandle).Name) == methodName)
            result.Add((uint) MetadataTokens.GetToken(methodHandle));
      }
      return result;
    }

    // A nested type's name is its declaring type's, then '+' and its own.
    private static string ClrTypeName(MetadataReader reader, TypeDefinition type)
    {
      var ns = reader.GetString(type.Namespace);
      var declaring = type.GetDeclaringType();
      return (declaring.IsNil ? ns.Length == 0 ? "" : ns + "." : ClrTypeName(reader, reader.GetTypeDefinition(declaring)) + "+") +
        reader.GetString(type.Name);
    }
  }
}
