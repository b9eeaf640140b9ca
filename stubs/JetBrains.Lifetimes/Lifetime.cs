// Stand-in for the maker's platform library (JetBrains.Lifetimes): nested lifetimes with termination actions.
using System;
using System.Collections.Generic;
using System.Threading;

namespace JetBrains.Lifetimes
{
  public class LifetimeDefinition : IDisposable
  {
    internal static readonly LifetimeDefinition EternalDefinition = new LifetimeDefinition();
    private readonly object myLock = new object();
    private List<Action> myActions = new List<Action>();
    private CancellationTokenSource myCts;

    public LifetimeDefinition() { }
    public LifetimeDefinition(Lifetime parent) { parent.OnTermination(Terminate); }

    private Lifetime myLifetime;
    public Lifetime Lifetime => myLifetime ??= new Lifetime(this);
    public bool IsAlive { get { lock (myLock) return myActions != null; } }

    public CancellationToken Token
    {
      get
      {
        if (this == EternalDefinition) return CancellationToken.None;
        lock (myLock)
        {
          if (myCts == null)
          {
            myCts = new CancellationTokenSource();
            if (myActions == null) myCts.Cancel();
          }
          return myCts.Token;
        }
      }
    }

    internal bool TryAdd(Action action)
    {
      if (this == EternalDefinition) return true;
      lock (myLock)
      {
        if (myActions == null) return false;
        myActions.Add(action);
        return true;
      }
    }

    public void Terminate()
    {
      if (this == EternalDefinition) throw new InvalidOperationException("Eternal lifetime can't be terminated");
      List<Action> actions;
      lock (myLock)
      {
        actions = myActions;
        if (actions == null) return;
        myActions = null;
      }
      myCts?.Cancel();
      // Actions run newest first. An exception thrown by one action here skips the rest, whereas
      // the library logs each action's exception and goes on.
      for (var i = actions.Count - 1; i >= 0; i--) actions[i]();
    }

    public void Dispose() => Terminate();
  }

  /// <summary>
  /// Unlike the library's Lifetime, which is a readonly struct whose default value acts as the
  /// eternal lifetime, this stub is a class, so an unset Lifetime is null.
  /// </summary>
  public sealed class Lifetime
  {
    private readonly LifetimeDefinition myDef;
    internal Lifetime(LifetimeDefinition def) { myDef = def; }

    public static Lifetime Eternal => LifetimeDefinition.EternalDefinition.Lifetime;
    public bool IsAlive => myDef.IsAlive;
    public bool IsNotAlive => !IsAlive;

    public LifetimeDefinition CreateNested() => new LifetimeDefinition(this);

    // Runs the action when the lifetime ends (at once if it already has ended).
    public Lifetime OnTermination(Action action)
    {
      if (!myDef.TryAdd(action)) action();
      return this;
    }

    public static implicit operator CancellationToken(Lifetime lifetime) => lifetime.myDef.Token;
  }
}
