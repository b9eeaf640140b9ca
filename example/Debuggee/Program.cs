// The program that the example and the tests debug: small, with one of each thing the tests look at.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Debuggee
{
  public struct Point
  {
    public int X;
    public int Y;
    public Point(int x, int y) { X = x; Y = y; }
  }

  [InlineArray(4)]
  public struct Buffer4
  {
    private int myElement0;
  }

  public class Counter
  {
    private int myCount;
    public string Name = "counter";

    public int Count => myCount;

    public int Add(int value)
    {
      myCount += value;
      return myCount;
    }
  }

  public static class Program
  {
    public static T Echo<T>(T value) => value;

    public static int Square(int x) => x * x;

    public static async Task<int> ComputeAsync(int x)
    {
      var a = x + 1;
      await Task.Delay(10);
      var b = a * 2;
      return b;
    }

    public static async IAsyncEnumerable<int> CountAsync(int n)
    {
      for (var i = 0; i < n; i++)
      {
        await Task.Yield();
        yield return i;
      }
    }

    public static int Throw(int x)
    {
      try
      {
        throw new InvalidOperationException("bad " + x);
      }
      catch (InvalidOperationException)
      {
        return -x;
      }
    }

    // args: how long to sleep at the end (ms); a file to wait for first, which the debugger side creates once it has placed
    // its breakpoints.
    public static int Main(string[] args)
    {
      while (args.Length > 1 && !System.IO.File.Exists(args[1]))
        Thread.Sleep(10);
      var counter = new Counter();
      var point = new Point(3, 4);
      var buffer = new Buffer4();
      buffer[1] = 7;
      Func<int, int> square = Square;
      var total = counter.Add(Square(point.X)) + Echo(point.Y);
      total += square(2) + Throw(1);
      var task = ComputeAsync(total);
      total += task.Result;
      var sum = 0;
      foreach (var i in CountAsync(3).ToBlockingEnumerable())
        sum += i;
      total += new Frames().Outer(3);
      Host.Run(() => Throw(0, "not handled by user code"));
      Console.WriteLine($"total {total} sum {sum} name {counter.Name}");
      lock (Waits.Held)
      {
        Waits.Start();
        Thread.Sleep(args.Length > 0 ? int.Parse(args[0]) : 30000);
      }
      return 0;
    }

    public static void Throw(int x, string message) => throw new ArgumentException(message + " " + x);

    // Ends the process: what an evaluation that crashes the debuggee calls.
    public static int Crash()
    {
      Environment.Exit(3);
      return 0;
    }

    // Tells the debugger that it waits for another thread, as an evaluated property that needs one does.
    public static int WaitForOtherThread()
    {
      System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
      return 1;
    }
  }
}

namespace Debuggee
{
  public static class Limits
  {
    public static readonly int Max = Environment.ProcessorCount * 100;
  }
}

namespace Debuggee
{
  // Frames for the call stack and frame values: Main -> Frames.Outer -> Frames.Inner<T>.
  [InlineArray(2)]
  public struct Names2
  {
    private string myElement0;
  }

  public class Frames
  {
    private int myFactor = 2;
    private Names2 myNames;

    public Frames() => myNames[0] = "a";

    public int Outer(int x) => Inner(x, "tag");

    public int Inner<T>(int x, T tag)
    {
      var y = x * myFactor;
      var label = "";
      return y;
    }
  }
}

namespace Debuggee
{
  // Runs user code and hands an exception that it leaves unhandled to the debugger, as a host framework does.
  public static class Host
  {
    [System.Diagnostics.DebuggerDisableUserUnhandledExceptions]
    public static void Run(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        System.Diagnostics.Debugger.BreakForUserUnhandledException(e);
      }
    }
  }
}

namespace Debuggee
{
  // What the tasks view finds: two threads that wait for each other's monitor, a third that waits for the one Main holds
  // while it sleeps, a task that has not run and an async iterator.
  public static class Waits
  {
    public static readonly object First = new(), Second = new(), Held = new();
    public static Task Pending;
    public static IAsyncEnumerable<int> Iterator;

    public static void Start()
    {
      Pending = new Task(() => { });
      Iterator = Program.CountAsync(2);
      var bothTaken = new Barrier(2);
      Wait(First, Second, bothTaken);
      Wait(Second, First, bothTaken);
      new Thread(() => { lock (Held) { } }) { IsBackground = true }.Start();
    }

    private static void Wait(object mine, object other, Barrier bothTaken) => new Thread(() =>
    {
      lock (mine)
      {
        bothTaken.SignalAndWait();
        lock (other) { }
      }
    }) { IsBackground = true }.Start();
  }
}
