/*
 * Supplies the objects a user made in a debugger session. The default component returns none, and
 * UserObjectsUtil turns a missing component or a null result into an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Backend.SyntheticVariable
{
  public interface IUserObjects<TValue>
  {
    IEnumerable<object> GetUserObjects(IValueFetchOptions options);
  }

  // No objects made by the user, unless a back end registers its own.
  [Mono.Debugging.Autofac.DebuggerSessionComponent]
  public class UserObjects<TValue> : IUserObjects<TValue>
  {
    public IEnumerable<object> GetUserObjects(IValueFetchOptions options) => [];
  }

  public static class UserObjectsUtil
  {
    public static IEnumerable<object> GetUserObjects<TValue>(IUserObjects<TValue> userObjects, IValueFetchOptions options) =>
      userObjects?.GetUserObjects(options) ?? Enumerable.Empty<object>();
  }
}
