/*
 * Maps each class or value type reachable from a set of debugger values, including nested generic
 * arguments, to the debugger module that defines it. ExtractTypes visits each value's exact type,
 * and the recursive helper fills one shared dictionary.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;


namespace Mono.Debugging.Win32.RuntimeInvocation
{
  public class CorTypeParametersVisitorUtil 
  {
    public static IDictionary<TypeModuleTokenPair, ICorDebugModule> ExtractTypes(
      CorDebuggerSession session, IEnumerable<ICorDebugValue> values)
    {
      var map = new Dictionary<TypeModuleTokenPair, ICorDebugModule>();

      foreach (var value in values)
        FillTokenToModuleMap(session, value.GetExactType(), map);

      return map;
    }


    private static void FillTokenToModuleMap(CorDebuggerSession session, ICorDebugType corDebugType,
      IDictionary<TypeModuleTokenPair, ICorDebugModule> map)
    {
      var corType = corDebugType.Type();
      // Only class and value types get an entry; other element kinds add nothing but still have
      // their type parameters visited.
      if (corType == CorElementType.ELEMENT_TYPE_CLASS || corType == CorElementType.ELEMENT_TYPE_VALUETYPE)
      {
        var debugClass = corDebugType.GetClass();
        HResultsEx.AssertSucceeded(debugClass.GetToken(out var token));

        var debugModule = debugClass.GetModule();
        
        var moduleInternals = session.GetMetadataForModule(debugModule);
        
        var classAssembly = moduleInternals?.Assembly;
        // Modules with no metadata or assembly are skipped; a type seen twice just overwrites its
        // entry.
        if (classAssembly != null)
          map[new TypeModuleTokenPair((MetadataToken) token, classAssembly.Id)] = debugClass.GetModule();
      }

      // Recursion reaches nested generics, e.g. List<Dictionary<int, Foo>> adds List, Dictionary
      // and Foo, but not int.
      foreach (var typeParameter in corDebugType.TypeParameters(true))
      {
        FillTokenToModuleMap(session, typeParameter, map);
      }
    }
  }
}
