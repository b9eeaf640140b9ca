// Stand-in for the maker's platform library (JetBrains.Threading): task helpers.
using System;
using System.Threading.Tasks;

namespace JetBrains.Threading
{
  public class TimeOutException : TimeoutException
  {
    public TimeOutException(string message) : base(message) { }
  }

  public static class TaskEx
  {
    // Fire and forget: a fault is observed so it doesn't surface as an unobserved task exception.
    public static void NoAwait(this Task task) => task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
  }
}
