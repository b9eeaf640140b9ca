using JetBrains.Lifetimes;

namespace Mono.Debugging.Client.ObjectId
{
  public interface IObjectIdListener
  {
  }

  // Named handles ("object ids") that keep debuggee objects identifiable across stops.
  public interface IObjectIdManager<TValue>
  {
    string GetObjectId(TValue value);
    string MakeObjectId(TValue value, string label, bool notify);
    void RefreshHandles();
    void RegisterObjectIdListener(IObjectIdListener listener, Lifetime lifetime);
  }

  // Keeps the labelled values as they are; a back end with real handles registers its own manager.
  [Autofac.DebuggerSessionComponent]
  public class ObjectIdManager<TValue> : IObjectIdManager<TValue>
  {
    private readonly System.Collections.Generic.Dictionary<string, TValue> myIds = new();
    private readonly System.Collections.Generic.List<IObjectIdListener> myListeners = new();

    public string GetObjectId(TValue value)
    {
      foreach (var (label, v) in myIds)
        if (Equals(v, value))
          return label;
      return null;
    }

    public string MakeObjectId(TValue value, string label, bool notify)
    {
      myIds[label] = value;
      return label;
    }

    public void RefreshHandles()
    {
    }

    public void RegisterObjectIdListener(IObjectIdListener listener, Lifetime lifetime)
    {
      myListeners.Add(listener);
      lifetime.OnTermination(() => myListeners.Remove(listener));
    }
  }
}

namespace Mono.Debugging.Client.HeapView
{
  public interface IHeapView
  {
    bool IsSupported { get; }
    System.Collections.Generic.IEnumerable<Backend.Values.ValueReferences.IValueReference> GetReferencesForInstancesAndDescendantsOf(
      string typeName, Values.Render.IValueFetchOptions options, System.Threading.CancellationToken token);
  }
}

namespace Mono.Debugging.Client.MixedMode
{
  public interface IMixedModeHost
  {
  }

  public interface IMixedModeDebuggerWorkerOptions
  {
    bool IsMixedModeEnabled { get; }
  }

  // Creates the mixed-mode host once, when mixed mode is on.
  public abstract class MixedModeHostProvider
  {
    private readonly IMixedModeDebuggerWorkerOptions myOptions;
    private IMixedModeHost myHost;

    protected MixedModeHostProvider(IMixedModeDebuggerWorkerOptions options) => myOptions = options;

    public IMixedModeHost GetHost() => myOptions.IsMixedModeEnabled ? myHost ??= GetHostForDebuggeeRuntime() : null;

    protected abstract IMixedModeHost GetHostForDebuggeeRuntime();
  }

  [Autofac.DebuggerSessionComponent(typeof(DebuggerType))]
  public class MixedModeDebuggerWorkerOptions : IMixedModeDebuggerWorkerOptions
  {
    public bool IsMixedModeEnabled { get; set; }
  }
}

namespace Mono.Debugging.Client.Breakpoints
{
  public interface IBreakpointsManager
  {
    System.Collections.Generic.IEnumerable<Catchpoint> GetCatchpoints();
    void RemoveAll();
  }
}

namespace Mono.Debugging.Client.AppDomainsInfo
{
  public interface IAppDomainsManager
  {
  }
}

namespace Mono.Debugging.Client.Events
{
  public enum NotificationType { Information, Warning, Error }

  public enum NotificationSubject { Default }

  public class NotificationEventArgs : System.EventArgs
  {
    public NotificationEventArgs(string message, NotificationType type, NotificationSubject subject, bool isModal)
    {
      Message = message;
      Type = type;
      Subject = subject;
      IsModal = isModal;
    }

    public string Message { get; }
    public NotificationType Type { get; }
    public NotificationSubject Subject { get; }
    public bool IsModal { get; }
  }
}
