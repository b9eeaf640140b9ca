// The program that the example and the tests debug: small, with one of each thing the jobs look at.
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

    public static int Main(string[] args)
    {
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
      Console.WriteLine($"total {total} sum {sum} name {counter.Name}");
      Thread.Sleep(args.Length > 0 ? int.Parse(args[0]) : 30000);
      return 0;
    }
  }
}
