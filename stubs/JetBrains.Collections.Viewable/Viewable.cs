// Stand-in for the maker's platform library (JetBrains.Collections.Viewable): signals and viewable properties bound to lifetimes.
using System;
using System.Collections.Generic;
using JetBrains.Core;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  public enum AddUpdateRemove { Add, Update, Remove }

  public interface ISource<out T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
  }

  public interface ISignal<T> : ISource<T>
  {
    void Fire(T value);
  }

  public interface IViewableProperty<T> : ISource<T>
  {
    T Value { get; set; }
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly object myLock = new object();
    private Action<T>[] myHandlers = Array.Empty<Action<T>>();

    public void Fire(T value)
    {
      foreach (var handler in myHandlers) handler(value);
    }

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      if (lifetime.IsNotAlive) return;
      Action<T> h = value => { if (lifetime.IsAlive) handler(value); };
      lock (myLock) myHandlers = [..myHandlers, h];
      lifetime.OnTermination(() => { lock (myLock) myHandlers = Array.FindAll(myHandlers, x => x != h); });
    }
  }

  public class ViewableProperty<T> : IViewableProperty<T>
  {
    private readonly Signal<T> myChange = new Signal<T>();
    private T myValue;

    public ViewableProperty() { }
    public ViewableProperty(T value) { myValue = value; HasValue = true; }

    public bool HasValue { get; private set; }
    public ISource<T> Change => myChange;

    public virtual T Value
    {
      get => myValue;
      set
      {
        if (HasValue && EqualityComparer<T>.Default.Equals(myValue, value)) return;
        myValue = value;
        HasValue = true;
        myChange.Fire(value);
      }
    }

    // Gets the current value at once (if any), then every change.
    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      if (lifetime.IsNotAlive) return;
      myChange.Advise(lifetime, handler);
      if (HasValue) handler(myValue);
    }
  }

  public class WriteOnceProperty<T> : ViewableProperty<T>
  {
    public override T Value
    {
      get => base.Value;
      set
      {
        if (HasValue) throw new InvalidOperationException("WriteOnceProperty is already set");
        base.Value = value;
      }
    }
  }

  public static class ReactiveEx
  {
    public static void Fire(this ISignal<Unit> signal) => signal.Fire(Unit.Instance);

    public static void Advise(this ISource<Unit> source, Lifetime lifetime, Action handler) => source.Advise(lifetime, _ => handler());

    public static void AdviseOnce<T>(this ISource<T> source, Lifetime lifetime, Action<T> handler)
    {
      var definition = lifetime.CreateNested();
      source.Advise(definition.Lifetime, value =>
      {
        definition.Terminate();
        handler(value);
      });
    }

    // Keeps the handler until it returns true.
    public static void AdviseUntil<T>(this ISource<T> source, Lifetime lifetime, Func<T, bool> handler)
    {
      var definition = lifetime.CreateNested();
      source.Advise(definition.Lifetime, value =>
      {
        if (handler(value)) definition.Terminate();
      });
    }
  }
}
