// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): a modelled managed thread, its stack of IL
// frames (function, IL offset, argument and local values), its chain and stack walk, and its steppers.
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.IL;
using JetBrains.Metadata.Reader.API;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public sealed partial class StandInThread : ComObject, ICorDebugThread, ICorDebugThread2, ICorDebugThread3
  {
    private readonly List<StandInFrame> myFrames = new();
    private readonly List<StandInStepper> mySteppers = new();
    private CorDebugThreadState myDebugState;

    internal StandInThread(StandInProcess process, uint id) { Process = process; Id = id; }

    public StandInProcess Process { get; }
    public uint Id { get; }
    // Innermost first.
    public IReadOnlyList<StandInFrame> Frames { get { lock (Process.Lock) return myFrames.AsEnumerable().Reverse().ToList(); } }
    public StandInFrame Top { get { lock (Process.Lock) return myFrames.LastOrDefault(); } }
    public ICorDebugValue CurrentException { get; set; }
    public CorDebugUserState UserState { get; set; }

    // Driver: a call to the method starts (at the line's first sequence point, or the method's first one).
    public StandInFrame Push(string typeFullName, string methodName, int? line = null)
    {
      var function = Process.FindFunction(typeFullName, methodName);
      return PushFrame(function, line is { } l ? function.OffsetOfLine(l) : null);
    }

    // Driver: a call to a function of any module starts at its first sequence point (at offset 0 without a PDB).
    public StandInFrame Push(StandInFunction function) => PushFrame(function, null);

    // Driver: the top frame returns.
    public void Pop() { lock (Process.Lock) myFrames.RemoveAt(myFrames.Count - 1); }

    internal StandInFrame PushFrame(StandInFunction function, uint? offset)
    {
      lock (Process.Lock)
      {
        var frame = new StandInFrame(this, function, offset ?? (uint) (function.SequencePoints.FirstOrDefault().Offset));
        // the caller stands at its call of the function
        if (myFrames.LastOrDefault() is { } caller &&
            StandInStepper.Calls(caller.Function.IL).FirstOrDefault(c => c.offset >= caller.Offset && c.token == function.Token) is { token: not 0 } call)
          caller.Offset = call.offset;
        myFrames.Add(frame);
        return frame;
      }
    }

    internal StandInFrame CallerOf(StandInFrame frame)
    {
      lock (Process.Lock)
      {
        var index = myFrames.IndexOf(frame);
        return index > 0 ? myFrames[index - 1] : null;
      }
    }

    // Armed steppers complete once the process runs (a suspended thread doesn't run).
    internal void OnContinue()
    {
      if (myDebugState == CorDebugThreadState.THREAD_STATE_SUSPENDED) return;
      foreach (var stepper in mySteppers) Process.Post(stepper.Complete);
      mySteppers.Clear();
    }

    internal void Arm(StandInStepper stepper, bool armed)
    {
      lock (Process.Lock)
      {
        mySteppers.Remove(stepper);
        if (armed) mySteppers.Add(stepper);
      }
    }

    public uint GetThreadId() => Id;

    public int GetDebugState(out CorDebugThreadState state) { state = myDebugState; return 0; }

    public CorDebugThreadState GetDebugState() => myDebugState;

    public int SetDebugState(CorDebugThreadState state) { myDebugState = state; return 0; }

    public int GetUserState(out CorDebugUserState state) { state = UserState; return 0; }

    public int CreateStepper(out ICorDebugStepper stepper) { stepper = new StandInStepper(this); return 0; }

    public ICorDebugStepper CreateStepper() { CreateStepper(out var stepper); return stepper; }

    public int GetActiveChain(out ICorDebugChain chain) { chain = new StandInChain(this); return 0; }

    public int GetChains(out ICorDebugChain[] chains)
    {
      chains = new ICorDebugChain[] { new StandInChain(this) };
      return 0;
    }

    public int GetCurrentException(out ICorDebugValue exception)
    {
      exception = CurrentException;
      return exception == null ? 1 : 0;
    }

    public ICorDebugValue GetCurrentException() => CurrentException;

    public ICorDebugFrame GetActiveFrame() => Top;

    public ICorDebugAppDomain GetAppDomain() => Process.AppDomain;

    public ICorDebugEval CreateEval() => new StandInEval(this);

    public int InterceptCurrentException(ICorDebugFrame frame)
    {
      if (CurrentException == null || frame is not StandInFrame target) return StandInRuntime.E_INVALIDARG;
      Process.Post(() =>
      {
        lock (Process.Lock)
          while (myFrames.Count > 0 && myFrames[^1] != target) myFrames.RemoveAt(myFrames.Count - 1);
        CurrentException = null;
        return cb => cb.OnExceptionUnwind2(Process.AppDomain, this, CorDebugExceptionUnwindCallbackType.DEBUG_EXCEPTION_INTERCEPTED, 0);
      });
      return 0;
    }

    public int CreateStackWalk(out ICorDebugStackWalk walk) { walk = new StandInStackWalk(this, Frames); return 0; }

    public override string ToString() => "Thread " + Id;
  }

  public sealed partial class StandInFrame : ComObject, ICorDebugILFrame, ICorDebugILFrame2, ICorDebugNativeFrame
  {
    private readonly ICorDebugValue[] myArguments, myLocals;

    internal StandInFrame(StandInThread thread, StandInFunction function, uint offset)
    {
      Thread = thread;
      Function = function;
      Offset = offset;
      var heap = thread.Process.Heap;
      myArguments = function.ArgumentTypes.Select(heap.Default).ToArray();
      myLocals = function.LocalTypes.Select(heap.Default).ToArray();
    }

    public StandInThread Thread { get; }
    public StandInFunction Function { get; }
    public uint Offset { get; set; }
    public IReadOnlyList<ICorDebugValue> Locals => myLocals;
    public IReadOnlyList<StandInType> TypeArguments { get; set; } = Array.Empty<StandInType>();
    public int? Line => Function.SequencePointAt(Offset)?.StartLine;

    // Driver: the local (or argument) now holds the value (a reference to a heap object, or a primitive).
    public void SetLocal(int index, ICorDebugValue value) => myLocals[index] = Thread.Process.Heap.Holder(value, Function.LocalTypes[index]);
    public void SetArgument(int index, ICorDebugValue value) => myArguments[index] = Thread.Process.Heap.Holder(value, Function.ArgumentTypes[index]);

    public ICorDebugFunction GetFunction() => Function;
    public ICorDebugFrame GetCaller() => Thread.CallerOf(this);

    public int GetIP(out uint offset, out CorDebugMappingResult mappingResult)
    {
      offset = Offset;
      mappingResult = Function.SequencePoints.Any(p => p.Offset == Offset)
        ? CorDebugMappingResult.MAPPING_EXACT
        : CorDebugMappingResult.MAPPING_APPROXIMATE;
      return 0;
    }

    public int GetIP(out uint offset) { offset = Offset; return 0; }

    public int SetIP(uint offset)
    {
      if (offset >= Function.IL.Length) return StandInRuntime.E_INVALIDARG;
      // not with an exception in flight on the thread
      if (Thread.CurrentException != null) return unchecked((int) 0x80131333);
      Offset = offset;
      return 0;
    }

    public int GetLocalVariable(int index, out ICorDebugValue value)
    {
      value = index >= 0 && index < myLocals.Length ? myLocals[index] : null;
      return value == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public int GetArgument(int index, out ICorDebugValue value)
    {
      value = index >= 0 && index < myArguments.Length ? myArguments[index] : null;
      return value == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public int EnumerateLocalVariables(out ICorDebugValueEnum values) { values = new StandInValueEnum(myLocals); return 0; }

    public int EnumerateArguments(out ICorDebugValueEnum values) { values = new StandInValueEnum(myArguments); return 0; }

    public int EnumerateTypeParameters(out ICorDebugTypeEnum types)
    {
      types = new StandInTypeEnum(Function.Class.Type.Args.Concat(TypeArguments).ToList<ICorDebugType>());
      return 0;
    }

    public override string ToString() => $"{Function} IL_{Offset:x4} (line {Line})";
  }

  // The items of an ICorDebug enumerator, handed out by Next.
  internal class StandInEnum<T> : ComObject
  {
    private readonly IReadOnlyList<T> myItems;
    private int myNext;
    public StandInEnum(IReadOnlyList<T> items) { myItems = items; }

    public int GetCount(out uint count) { count = (uint) myItems.Count; return 0; }

    public int Next(uint celt, T[] values, out uint fetched)
    {
      fetched = 0;
      while (fetched < celt && myNext < myItems.Count) values[fetched++] = myItems[myNext++];
      return fetched == celt ? 0 : 1;
    }
  }

  internal sealed class StandInValueEnum(IReadOnlyList<ICorDebugValue> items) : StandInEnum<ICorDebugValue>(items), ICorDebugValueEnum;

  internal sealed class StandInTypeEnum(IReadOnlyList<ICorDebugType> items) : StandInEnum<ICorDebugType>(items), ICorDebugTypeEnum;

  internal sealed class StandInCallStackEnum(IReadOnlyList<CorDebugExceptionObjectStackFrame> items)
    : StandInEnum<CorDebugExceptionObjectStackFrame>(items), ICorDebugExceptionObjectCallStackEnum;

  internal sealed class StandInChain : ComObject, ICorDebugChain, ICorDebugRegisterSet
  {
    private readonly StandInThread myThread;
    public StandInChain(StandInThread thread) { myThread = thread; }

    public int IsManaged(out int isManaged) { isManaged = 1; return 0; }

    public int GetReason(out CorDebugChainReason reason) { reason = CorDebugChainReason.CHAIN_NONE; return 0; }

    public int GetCaller(out ICorDebugChain chain) { chain = null; return 1; }

    public int GetRegisterSet(out ICorDebugRegisterSet registers) { registers = this; return 0; }

    public int GetFrames(out ICorDebugFrame[] frames) { frames = myThread.Frames.ToArray<ICorDebugFrame>(); return 0; }

    public int GetThreadContext(uint size, byte[] context) => myThread.Process.GetThreadContext(myThread.Id, size, context);
  }

  internal sealed class StandInStackWalk : ComObject, ICorDebugStackWalk
  {
    private const int CORDBG_S_AT_END_OF_STACK = 0x00131324;
    private readonly StandInThread myThread;
    private readonly IReadOnlyList<StandInFrame> myFrames;
    private int myIndex;

    public StandInStackWalk(StandInThread thread, IReadOnlyList<StandInFrame> frames)
    {
      myThread = thread;
      myFrames = frames;
    }

    public int GetContext(uint contextFlags, uint contextBufSize, out uint contextSize, byte[] contextBuf)
    {
      contextSize = contextBufSize;
      return contextBuf == null ? 0 : myThread.Process.GetThreadContext(myThread.Id, contextBufSize, contextBuf);
    }

    public int GetFrame(out ICorDebugFrame frame)
    {
      frame = myIndex < myFrames.Count ? myFrames[myIndex] : null;
      return frame == null ? CORDBG_S_AT_END_OF_STACK : 0;
    }

    public int Next() => ++myIndex < myFrames.Count ? 0 : CORDBG_S_AT_END_OF_STACK;
  }

  // Completes when the process continues: step over/into within ranges of the frame's IL (the code running straight
  // on), or step out to the caller.
  public sealed class StandInStepper : ComObject, ICorDebugStepper, ICorDebugStepper2
  {
    private readonly StandInThread myThread;
    private StandInFrame myFrame;
    private bool myStepIn, myStepOut;
    private COR_DEBUG_STEP_RANGE[] myRanges;

    internal StandInStepper(StandInThread thread) { myThread = thread; }

    private bool myArmed;

    public int IsActive(out int active) { active = myArmed ? 1 : 0; return 0; }

    public int Deactivate() => Arm(false);

    private int Arm(bool armed)
    {
      myArmed = armed;
      myThread.Arm(this, armed);
      return 0;
    }

    public int SetInterceptMask(CorDebugIntercept mask) => 0;
    public int SetUnmappedStopMask(CorDebugUnmappedStop mask) => 0;
    public int SetJMC(bool isJmc) => 0;

    public int Step(bool stepIn) => StepRange(stepIn, null);

    public int StepRange(bool stepIn, COR_DEBUG_STEP_RANGE[] ranges)
    {
      myFrame = myThread.Top;
      if (myFrame == null) return StandInRuntime.E_FAIL;
      myStepIn = stepIn;
      myStepOut = false;
      myRanges = ranges ?? (myFrame.Function.SequencePointAt(myFrame.Offset) is { } p
        ? new[] { new COR_DEBUG_STEP_RANGE { startOffset = (uint) p.Offset, endOffset = NextPointOffset(myFrame.Function, (uint) p.Offset) } }
        : new[] { new COR_DEBUG_STEP_RANGE { startOffset = myFrame.Offset, endOffset = myFrame.Offset + 1 } });
      return Arm(true);
    }

    public int StepOut_()
    {
      myFrame = myThread.Top;
      if (myFrame == null) return StandInRuntime.E_FAIL;
      myStepOut = true;
      return Arm(true);
    }

    private static uint NextPointOffset(StandInFunction function, uint offset) =>
      function.SequencePoints.Where(p => p.Offset > offset).Select(p => (uint) p.Offset).DefaultIfEmpty((uint) function.IL.Length).First();

    private bool InRanges(uint offset) => myRanges.Any(r => offset >= r.startOffset && offset < r.endOffset);

    internal Action<ICorDebugManagedCallback> Complete()
    {
      var process = myThread.Process;
      var reason = CorDebugStepReason.STEP_NORMAL;
      if (!myArmed || myThread.Top != myFrame) return null;
      myArmed = false;
      var function = myFrame.Function;
      if (!myStepOut && myStepIn && CalleeAt(function, myFrame.Offset) is { } callee)
      {
        myThread.PushFrame(callee, null);
        reason = CorDebugStepReason.STEP_CALL;
      }
      else if (!myStepOut && NextStop(function) is { } next)
        myFrame.Offset = next;
      else if (myThread.CallerOf(myFrame) is { } caller)
      {
        myThread.Pop();
        var callOffset = caller.Offset;
        caller.Offset = AfterCall(caller.Function, caller.Offset);
        caller.Returned(callOffset, myFrame.ReturnValue);
        reason = CorDebugStepReason.STEP_RETURN;
      }
      else return null;
      return cb => cb.OnStepComplete(process.AppDomain, myThread, this, reason);
    }

    // Running straight on, the first offset out of the ranges where the code stops: a sequence point or a range's end
    // (null when the code returns first).
    private uint? NextStop(StandInFunction function) =>
      function.StopOffsets.Concat(myRanges.Select(r => r.endOffset))
        .Where(o => o > myFrame.Offset && o < function.IL.Length && !InRanges(o)).Order().Cast<uint?>().FirstOrDefault();

    // The modelled method called by the first call instruction in the step range from the offset on.
    private StandInFunction CalleeAt(StandInFunction function, uint offset)
    {
      foreach (var (at, token) in Calls(function.IL))
        if (at >= offset && InRanges(at) && token >> 24 == 0x06)
          return function.Module.Function(token);
      return null;
    }

    private static uint AfterCall(StandInFunction function, uint offset) =>
      Calls(function.IL).Any(c => c.offset == offset) ? offset + 5 : offset;

    // (offset, method token) of each call/callvirt/newobj in the IL.
    internal static IEnumerable<(uint offset, int token)> Calls(byte[] il) =>
      ILReader.Read(il).Where(i => i.Code.Value is OpcodeValue.Call or OpcodeValue.CallVirt or OpcodeValue.NewObj)
        .Select(i => ((uint) i.Offset, (int) ((MetadataToken) i.Operand).Value));
  }
}
