/*
 * Supplies task IDs and app-domain IDs for tasks under the CorDebug runtime. The app-domain ID is
 * read by following the task's type to its class, module, assembly and app domain. A zero result
 * falls back to the single app domain with a nonzero ID, if there is exactly one. Setting an ID
 * writes it straight into debuggee memory when the ID field is on the heap, and defers to the base
 * class otherwise.
 */
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Backend.Values.ValueRoles.Typed.Decorators.Task;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.TasksView.Processors;
using Mono.Debugging.TypeSystem;
using Mono.Debugging.Win32.CorAppDomainsInfo;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.MetadataLite;
using Mono.Debugging.Win32.TypeSystem;
using SharpGen.Runtime;

namespace Mono.Debugging.Win32.TasksView
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorTaskIdManager : TaskIdManager<ICorValue>
  {
    private readonly CorAppDomainsManager appDomainsManager;

    public CorTaskIdManager(
        [NotNull] CorDebuggerSession corDebuggerSession,
        [NotNull] ITypeUniverse typeUniverse,
        [NotNull] CorAppDomainsManager appDomainsManager,
        [NotNull] BestFrameSelector frameSelector,
        [NotNull] CorValueFactory valueFactory)
      : base(corDebuggerSession, typeUniverse, frameSelector, valueFactory)
    {
      this.appDomainsManager = appDomainsManager;
    }

    protected override ulong GetAppDomainId(TaskDecorator<ICorValue> task)
    {
      var appDomainId = GetAppDomainIdForTask(task);

      // A zero ID is treated as unknown and triggers the fallback.
      return appDomainId != 0 ? appDomainId : GetAppDomainIdUsingWorkaround();
    }

    protected override void SetTaskId(TaskDecorator<ICorValue> task, int id, IStackFrame frame)
    {
      if (task.GetIdFieldReference() is CorHeapFieldReference fieldReference)
      {
        // The ID is written to the field's exact address in the debuggee's memory. The early
        // return keeps the base implementation from writing it a second time.
        var valueAddress = fieldReference.ExactValueAddress;
        ((ComObject)fieldReference.Process).QueryInterface<ICorDebugProcess>()
          .WriteValueToMemory(valueAddress, id);
        return;
      }

      base.SetTaskId(task, id, frame);
    }

    private static ulong GetAppDomainIdForTask(TaskDecorator<ICorValue> task)
    {
      return ((CorReifiedType)task.ReifiedType).CorType
        .GetClass()
        .GetModule()
        .GetAssembly()
        .GetAppDomain()
        .GetID();
    }

    private ulong GetAppDomainIdUsingWorkaround()
    {
      // a very special case, seems like same as at https://github.com/dotnet/coreclr/issues/26446#issuecomment-617022850
      var appDomainInfo = appDomainsManager.GetAllAppDomains().Where(x => x.Id != default).ToArray();
      // Example: domain IDs {0, 3} filter to [3] and return 3. IDs {3, 5} are ambiguous and return
      // 0, as does a list with no nonzero IDs.
      if (appDomainInfo.Length != 1)
        return default;

      return appDomainInfo.First().Id;
    }
  }
}
