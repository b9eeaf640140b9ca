/*
 * Two tests cover de-optimization and custom notifications. The first turns on de-optimizing
 * methods that get breakpoints. Through ICorDebugFunction5 it checks that a CoreLib method is
 * de-optimized at once when its breakpoint is placed while stopped, but only at the next stop when
 * placed from a hit handler while running. It also checks how external code is classified by
 * assembly name. The second test subscribes to cross-thread dependency notifications and turns
 * custom notifications on; an evaluation that waits on another thread must then raise exactly one,
 * and a second evaluation after the process continued must raise none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Mono.Debugging.Client;
using Mono.Debugging.Win32.Evaluation.TreeVisitor;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests
{
  public class J19_J22_DeOptimizeNotifyTests
  {
    [Fact]
    public void J19_MethodWithBreakpointDeOptimizedNowWhenStoppedAtNextStopWhenRunning()
    {
      using var debug = new DebugSession(o => o.DeOptimizeMethodsOnStepInAndMethodsWithBreakpoints = true);
      var session = debug.Session;
      debug.Launch();
      debug.RunTo("Debuggee.Program", "Square");
      // Places a breakpoint on a System.String method in CoreLib and returns the function the
      // bound callback captured; callers use it right away.
      ICorDebugFunction5 Break(string method)
      {
        ICorDebugFunction5 function = null;
        session.BreakpointsManager.AddMethodBreakpointForModule(Lifetime.Eternal, "System.String", method,
          b => function = b.GetFunction().QI<ICorDebugFunction5>(), (_, _, _) => { }, session.AppDomainsManager.GetCorLibModule());
        return function;
      }
      // Returns null instead of a value when the call's HRESULT isn't zero, so a failed query
      // cannot pass the Assert.True or Assert.False checks.
      bool? Disabled(ICorDebugFunction5 f) => f.AreOptimizationsDisabled(out var disabled) == 0 ? disabled : null;

      Assert.True(session.QueuedTasks.Invoke(() => Disabled(Break("IsNullOrWhiteSpace"))));
      // where a module's DebuggableAttribute can't be read: symbols make user code, none external code, not loaded unknown
      var external = session.Components.Resolve<CorExternalCodeInfoProvider>();
      Assert.Equal([ExternalCodeInfo.UserCode, ExternalCodeInfo.ExternalCode, ExternalCodeInfo.Unknown],
        new[] { "Debuggee", "System.Private.CoreLib", "Absent" }.Select(name => external.GetExternalCodeInfoUsingAssembly(new AssemblyNameInfo(name))));

      // placed while running, in a hit handler (a process that really runs refuses it: 0x80131302)
      var queued = new TaskCompletionSource<(ICorDebugFunction5, bool?)>();
      session.QueuedTasks.Invoke(() => session.BreakpointsManager.AddMethodBreakpointForModule(Lifetime.Eternal, "Debuggee.Counter", "Add",
        _ => { }, (_, _, _) => { var later = Break("IsNormalized"); queued.SetResult((later, Disabled(later))); }, debug.Module()));
      session.Continue();
      Assert.True(queued.Task.Wait(DebugSession.Timeout));
      // In the hit handler, while the process runs, optimizations are not yet disabled for the
      // newly placed breakpoint.
      Assert.False(queued.Task.Result.Item2);
      session.Stop();
      debug.WaitFor(TargetEventType.TargetStopped);
      // After the next stop, the same function reports its optimizations disabled.
      Assert.True(session.QueuedTasks.Invoke(() => Disabled(queued.Task.Result.Item1)));
    }

    [Fact]
    public void J22_CustomNotificationOnFiresAndOffOnContinue()
    {
      using var debug = new DebugSession();
      var session = debug.Session;
      debug.Launch();
      var notified = new List<long>();
      session.CrossThreadDependencyNotified.Advise(Lifetime.Eternal, t => notified.Add(t.ThreadId));
      void Evaluate(TargetEventArgs stop) => session.QueuedTasks.Invoke(() => session.Components.Resolve<CorNRefactoryExpressionEvaluator>()
        .Evaluate(stop.Thread.CallStack.TopFrame, "Program.WaitForOtherThread()", session.EvaluationOptions));

      var stop = debug.RunTo("Debuggee.Program", "Square");
      session.QueuedTasks.Invoke(() => session.SetEnableCustomNotification(true));
      Evaluate(stop);
      Assert.Equal(new long[] { debug.Child.Id }, notified);

      Evaluate(debug.RunTo("Debuggee.Counter", "Add"));
      // The notification turned on before the first evaluation is off once the process has
      // continued, so the list still holds one id.
      Assert.Single(notified);
    }
  }
}
