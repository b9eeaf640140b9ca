using JetBrains.Lifetimes;

namespace Mono.Debugging.Client.ObjectId
{
  public interface IObjectIdListener
  {
    void OnObjectIdAdded(string label) { }
    void OnObjectIdRemoved(string label);
  }

  // Named handles ("object ids") that keep debuggee objects identifiable across stops.
  public interface IObjectIdManager<TValue>
  {
    string GetObjectId(TValue value);
    string MakeObjectId(TValue value, string label, bool notify);
    void RemoveObjectId(string label);
    void RefreshHandles();
    void RegisterObjectIdListener(IObjectIdListener listener, Lifetime lifetime);
  }

  // Each id holds its object through a handle and remembers what identifies the object the handle held when last read; a
  // back end with real handles registers its own manager that creates and reads them.
  [Autofac.DebuggerSessionComponent]
  public class ObjectIdManager<TValue> : IObjectIdManager<TValue>
  {
    private readonly System.Collections.Generic.Dictionary<string, (object Handle, object Identity)> myIds = new();
    private readonly System.Collections.Generic.List<IObjectIdListener> myListeners = new();

    public string GetObjectId(TValue value)
    {
      var identity = GetIdentity(value);
      foreach (var (label, id) in myIds)
        if (Equals(id.Identity, identity))
          return label;
      return null;
    }

    public string MakeObjectId(TValue value, string label, bool notify)
    {
      RemoveObjectId(label);
      var handle = CreateHandle(value);
      myIds[label] = (handle, ReadHandle(handle));
      if (notify)
        foreach (var listener in myListeners.ToArray())
          listener.OnObjectIdAdded(label);
      return label;
    }

    public void RemoveObjectId(string label)
    {
      if (!myIds.Remove(label, out var id))
        return;
      ReleaseHandle(id.Handle);
      foreach (var listener in myListeners.ToArray())
        listener.OnObjectIdRemoved(label);
    }

    // Reads each handle again after the debuggee has run: its object may have moved, or be gone, and its id with it.
    public void RefreshHandles()
    {
      foreach (var (label, id) in System.Linq.Enumerable.ToArray(myIds))
        if (ReadHandle(id.Handle) is { } identity)
          myIds[label] = (id.Handle, identity);
        else
          RemoveObjectId(label);
    }

    public void RegisterObjectIdListener(IObjectIdListener listener, Lifetime lifetime)
    {
      myListeners.Add(listener);
      lifetime.OnTermination(() => myListeners.Remove(listener));
    }

    protected virtual object CreateHandle(TValue value) => value;

    // What identifies the object that the handle holds now, null when it holds none.
    protected virtual object ReadHandle(object handle) => handle;

    protected virtual object GetIdentity(TValue value) => value;

    protected virtual void ReleaseHandle(object handle)
    {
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
