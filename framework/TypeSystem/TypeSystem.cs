/*
 * Declares the type-system contracts: a universe that resolves a metadata type to a reified type
 * for each app domain, and known types for each domain, such as the task type. It also lets calls
 * on a task instance be built and run against a stack frame with evaluation options. KnownTypeBase
 * only holds the reified type it was built for.
 */
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Evaluation.Metadata;
using Mono.Debugging.MetadataLite.API;

namespace Mono.Debugging.TypeSystem
{
  public interface ITypeUniverse
  {
    IReifiedType GetReifiedType(ulong appDomainId, IMetadataTypeLite type);
  }
}

namespace Mono.Debugging.TypeSystem.KnownTypes
{
  public interface IKnownTypes
  {
    IDomainKnownTypes ForDomain(ulong appDomainId);
  }

  public interface IDomainKnownTypes
  {
    ITaskKnownType GetTaskType(IMetadataTypeLite resultType);
  }

  public interface IKnownCall
  {
    object Call(IStackFrame frame, IEvaluationOptions options);
  }

  public interface ITaskInstance
  {
    IKnownCall SetNotificationForWaitCompletion(bool enabled);
  }

  public interface ITaskKnownType
  {
    ITaskInstance Instance(IStackFrame frame, IEvaluationOptions options, object value);
  }

  public abstract class KnownTypeBase<TValue>(IReifiedType reifiedType)
  {
    public IReifiedType ReifiedType { get; } = reifiedType;
  }
}
