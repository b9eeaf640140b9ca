/*
 * Builds an Autofac container for one debugger session. Build registers the lifetime, the logger
 * and the debugger type. It then scans the given assemblies, plus the debugger type's assembly and
 * this one, for component classes and registers each once per lifetime scope, with [Injected]
 * properties filled. The container is disposed when the lifetime terminates, and CreateSession is
 * Build followed by resolving the session interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Client;

namespace Mono.Debugging.Autofac
{
  /// <summary>
  /// AllowMultiple lets one class name several debugger types, and Build keeps only the deepest of
  /// those that the session's debugger type is an instance of.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class DebuggerSessionComponentAttribute : Attribute
  {
    /// <summary>
    /// With no argument the component targets the base DebuggerType, which every debugger type
    /// passed to Build is an instance of.
    /// </summary>
    public DebuggerSessionComponentAttribute() : this(typeof(DebuggerType)) { }
    public DebuggerSessionComponentAttribute(Type debuggerType) => DebuggerType = debuggerType;
    public Type DebuggerType { get; }
  }

  [AttributeUsage(AttributeTargets.Property)]
  public class InjectedAttribute : Attribute
  {
  }

  // Builds one session: every [DebuggerSessionComponent(T)] class whose T fits the debugger type is registered
  // once per session as itself, its base classes and its interfaces; [Injected] properties are filled after construction.
  public static class DebuggerSessionContainer
  {
    private class InjectedSelector : IPropertySelector
    {
      /// <summary>
      /// Only properties carrying [Injected] are autowired; all other settable properties are left
      /// alone.
      /// </summary>
      public bool InjectProperty(PropertyInfo propertyInfo, object instance) => propertyInfo.IsDefined(typeof(InjectedAttribute), true);
    }

    public static IContainer Build(DebuggerType debuggerType, Lifetime lifetime, ILogger logger, params Assembly[] assemblies)
    {
      var builder = new ContainerBuilder();
      builder.RegisterInstance(lifetime);
      builder.RegisterInstance(logger).As<ILogger>();
      // The debugger type resolves as its own class and as each base class short of object, so a
      // component can ask for either the specific or the general type.
      builder.RegisterInstance(debuggerType).As(BaseTypes(debuggerType.GetType()).ToArray());
      // Distinct drops an assembly that was passed twice or that equals one of the two appended
      // ones, so no type is registered twice.
      var scanned = assemblies.Append(debuggerType.GetType().Assembly).Append(typeof(DebuggerSessionContainer).Assembly).Distinct();
      // Each concrete class is paired with its deepest matching debugger type, or null when none
      // of its attributes match. For example, a class marked for DebuggerType and for a subclass
      // of it, in a session of that subclass, keeps the subclass.
      var components = scanned.SelectMany(a => a.GetTypes())
        .Where(t => t.IsClass && !t.IsAbstract)
        .Select(t => (type: t, target: t.GetCustomAttributes<DebuggerSessionComponentAttribute>(false)
          .Select(a => a.DebuggerType).Where(d => d.IsInstanceOfType(debuggerType)).OrderByDescending(Depth).FirstOrDefault()))
        .Where(x => x.target != null)
        .OrderBy(x => Depth(x.target)); // the more specific debugger type registers later and wins single resolves
      foreach (var (type, _) in components)
      {
        if (type.IsGenericTypeDefinition) // e.g. a default ObjectIdManager<TValue>: serves any TValue unless a closed component exists
        {
          // Open generics register only against the generic definitions of their generic
          // interfaces; non-generic interfaces and base classes are not added for them.
          builder.RegisterGeneric(type).AsSelf().As(type.GetInterfaces().Where(i => i.IsGenericType).Select(i => i.GetGenericTypeDefinition()).ToArray())
            .InstancePerLifetimeScope().PropertiesAutowired(new InjectedSelector(), true);
          continue;
        }
        // A closed class resolves as itself, as each base class short of object and as each
        // interface, with one shared instance per scope. The true flag lets properties form
        // circular dependencies.
        builder.RegisterType(type).As(BaseTypes(type).Concat(type.GetInterfaces()).ToArray()).InstancePerLifetimeScope()
          .PropertiesAutowired(new InjectedSelector(), true);
      }
      var container = builder.Build();
      // Ties the container's disposal, and with it the disposal of its components, to the session
      // lifetime.
      lifetime.OnTermination(container.Dispose);
      return container;
    }

    public static IDebuggerSessionInternal CreateSession(DebuggerType debuggerType, Lifetime lifetime, ILogger logger, params Assembly[] assemblies) =>
      Build(debuggerType, lifetime, logger, assemblies).Resolve<IDebuggerSessionInternal>();

    /// <summary>
    /// Yields the type and then its ancestors, stopping before object so that no component is
    /// registered as object.
    /// </summary>
    private static IEnumerable<Type> BaseTypes(Type type)
    {
      for (var t = type; t != null && t != typeof(object); t = t.BaseType)
        yield return t;
    }

    /// <summary>
    /// Counts the type and each ancestor including object, so a deeper subclass scores higher.
    /// </summary>
    private static int Depth(Type t)
    {
      var depth = 0;
      for (; t != null; t = t.BaseType) depth++;
      return depth;
    }
  }
}
