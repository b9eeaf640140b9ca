// Stand-in for the CLR debugging services (the debuggee side of ICorDebug): a debugged process — a real OS process
// whose managed state (app domain, module, threads, heap) is modelled, with the callback thread and the driver API.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Debugger.CorApi.ComInterop;
using SharpGen.Runtime;

namespace CorDebug.StandIn
{
  public sealed partial class StandInProcess : ComObject, ICorDebugProcess, ICorDebugProcess2, ICorDebugProcess5
  {
    private readonly StandInCorDebug myOwner;
    public StandInCorDebug Owner => myOwner;
    private readonly object myLock = new();
    private readonly Queue<Func<Action<ICorDebugManagedCallback>>> myEvents = new();
    private readonly List<StandInThread> myThreads = new();
    private readonly Dictionary<uint, byte[]> myContexts = new();
    private readonly HashSet<StandInClass> myNotified = new();
    private int myStopCount;
    private bool myStarted, myExited, myEnded, myDelivering;

    internal StandInProcess(StandInCorDebug owner, Process real, string mainAssembly, int pid = 0)
    {
      myOwner = owner;
      RealProcess = real;
      Pid = real?.Id ?? pid;
      AppDomain = new StandInAppDomain(this);
      Heap = new StandInHeap();
      MainThread = NewThread();
      if (mainAssembly == null) return;
      CoreLib = new StandInModule(this, typeof(object).Assembly.Location);
      MainModule = new StandInModule(this, mainAssembly);
      if (MainModule.EntryPoint is { } main) MainThread.PushFrame(main, null);
    }

    public int Pid { get; }
    public Process RealProcess { get; }
    public StandInAppDomain AppDomain { get; }
    public StandInModule MainModule { get; }
    // System.Private.CoreLib of the runtime, loaded before the main module.
    public StandInModule CoreLib { get; }
    public StandInHeap Heap { get; }
    public StandInThread MainThread { get; }
    public IReadOnlyList<StandInModule> Modules => MainModule == null ? Array.Empty<StandInModule>() : new[] { CoreLib, MainModule };
    public bool IsStopped { get { lock (myLock) return myStopCount > 0; } }
    // The driver's code for CallFunction evals: (function, type arguments, arguments) -> result value; throwing a
    // StandInException makes the eval end with that exception object.
    public Func<StandInFunction, ICorDebugType[], ICorDebugValue[], ICorDebugValue> CallFunction { get; set; }
    // Driver: the HRESULT with which the runtime refuses to start evaluations (0: they start).
    public int EvalRefusal { get; set; }
    internal object Lock => myLock;

    // A thread with the id of a real thread of the process not yet modelled (the main thread's is the pid), else a new id.
    private StandInThread NewThread()
    {
      lock (myLock)
      {
        var used = myThreads.Select(t => t.Id).ToHashSet();
        var real = Directory.Exists($"/proc/{Pid}/task")
          ? Directory.GetDirectories($"/proc/{Pid}/task").Select(d => uint.TryParse(Path.GetFileName(d), out var id) ? id : 0).Where(id => id != 0)
          : Enumerable.Empty<uint>();
        var free = real.Prepend((uint) Pid).Where(id => !used.Contains(id)).Order().ToList();
        var thread = new StandInThread(this, free.Count > 0 ? free[0] : used.Max() + 1);
        myThreads.Add(thread);
        return thread;
      }
    }

    internal void Start()
    {
      lock (myLock)
      {
        if (myStarted) return;
        myStarted = true;
        Post(() => cb => cb.OnCreateProcess(this));
        Post(() => cb => cb.OnCreateAppDomain(this, AppDomain));
        foreach (var module in Modules) Post(() => cb => cb.OnModuleLoad(AppDomain, module));
        Post(() => cb => cb.OnCreateThread(AppDomain, MainThread));
      }
      RealProcess.EnableRaisingEvents = true;
      RealProcess.Exited += (_, _) => OnRealExit();
      if (RealProcess.HasExited) OnRealExit();
      new Thread(Loop) { IsBackground = true, Name = "Stand-in runtime callbacks " + Pid }.Start();
    }

    private void OnRealExit()
    {
      lock (myLock)
      {
        myExited = true;
        Monitor.PulseAll(myLock);
      }
    }

    // Queues something the debuggee does: it runs on the callback thread once the process runs, and gives the callback
    // to raise (null for none). Raising stops the process until the debugger's Continue.
    internal void Post(Func<Action<ICorDebugManagedCallback>> step)
    {
      lock (myLock)
      {
        myEvents.Enqueue(step);
        Monitor.PulseAll(myLock);
      }
    }

    private void Loop()
    {
      while (true)
      {
        Action<ICorDebugManagedCallback> raise;
        lock (myLock)
        {
          while (!myEnded && !myExited && (myStopCount > 0 || myEvents.Count == 0)) Monitor.Wait(myLock);
          if (myEnded) return;
          if (myExited)
          {
            myEnded = true;
            myStopCount = 1;
            StandInRuntime.Forget(this);
            raise = cb => cb.OnProcessExit(this);
          }
          else
          {
            try { raise = myEvents.Dequeue()(); }
            catch (Exception e)
            {
              Console.Error.WriteLine("Stand-in runtime: the driver's step failed: " + e);
              continue;
            }
            if (raise == null) { Monitor.PulseAll(myLock); continue; }
            myStopCount = 1;
          }
          myDelivering = true;
        }
        try { raise(myOwner.Handler); }
        catch (Exception e) { Console.Error.WriteLine("Stand-in runtime: the debugger's callback failed: " + e); }
        lock (myLock)
        {
          myDelivering = false;
          Monitor.PulseAll(myLock);
          if (myEnded) return;
        }
      }
    }

    // Driver: waits until the debuggee has nothing more to report (no queued event, no callback being delivered); false
    // on timeout.
    public bool WaitIdle(TimeSpan timeout)
    {
      var end = DateTime.UtcNow + timeout;
      lock (myLock)
        while (!myEnded && (myEvents.Count > 0 || myDelivering))
          if (!Monitor.Wait(myLock, end - DateTime.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero)) return false;
      return true;
    }

    // Driver: the thread reaches the first sequence point of a source line in a method: the innermost frame of that
    // method moves there (the frames above it return), else a frame for it is pushed (with `self` as its `this`).
    // Raises the breakpoint callback when one is armed there, or on the way in: at the method's start, and for a
    // resumed state machine's MoveNext at the resume offset of the await before the line, where the thread then stands.
    public void Reach(StandInThread thread, string typeFullName, string methodName, int line, ICorDebugValue self = null)
    {
      var function = FindFunction(typeFullName, methodName);
      var offset = function.OffsetOfLine(line);
      Post(() =>
      {
        var frame = thread.Frames.FirstOrDefault(f => f.Function == function);
        var entered = frame == null;
        if (entered)
        {
          var pushed = thread.PushFrame(function, offset);
          if (self != null) pushed.SetArgument(0, self);
        }
        else
        {
          while (thread.Top != frame) thread.Pop();
          frame.Offset = offset;
        }
        // entering the method passes its start
        var breakpoint = function.Breakpoints.FirstOrDefault(b => b.IsActive && (b.Offset == offset || entered && b.Offset == 0));
        var resume = function.ResumeOffsets.Where(r => r <= offset).Cast<uint?>().Max();
        if (breakpoint == null && entered && function.Breakpoints.FirstOrDefault(b => b.IsActive && b.Offset == resume) is { } atResume)
          (breakpoint, thread.Top.Offset) = (atResume, atResume.Offset);
        return breakpoint == null ? null : cb => cb.OnBreakpoint(AppDomain, thread, breakpoint);
      });
    }

    // A class by its full name: of the main module, else of CoreLib, else known by its name only.
    public StandInClass ResolveClass(string fullName, bool isValueType = false) =>
      MainModule?.TryFindClass(fullName) ?? CoreLib?.TryFindClass(fullName) ?? (MainModule ?? CoreLib)?.ExternalClass(fullName, isValueType);

    public StandInFunction FindFunction(string typeFullName, string methodName) =>
      MainModule?.FindFunction(typeFullName, methodName) ??
      throw new ArgumentException($"No method {typeFullName}.{methodName} in the modelled module");

    public StandInThread AddThread()
    {
      var thread = NewThread();
      Post(() => cb => cb.OnCreateThread(AppDomain, thread));
      return thread;
    }

    // Driver: the thread throws the exception object: first chance at the top frame; then the catch handler found in
    // the innermost frame whose catch clause takes it (else the top frame's, when the driver says caught), or
    // unhandled; then the unwind to the handler. Rethrown with keepTrace, its earlier trace stays ahead of the new one,
    // its last frame marked foreign (as ExceptionDispatchInfo.Throw does).
    public void Throw(StandInThread thread, ICorDebugValue exception, bool caught = true, bool keepTrace = false)
    {
      StandInFrame handler = null;
      uint handlerOffset = 0;
      Post(() =>
      {
        thread.CurrentException = exception;
        var frames = thread.Frames;
        var top = frames.FirstOrDefault();
        if (caught) (handler, handlerOffset) = FindHandler(frames, exception) ?? (top, top?.Offset ?? 0);
        if (exception is StandInReferenceValue { Target: StandInExceptionValue thrown })
        {
          var earlier = keepTrace ? thrown.CallStack.ToArray() : Array.Empty<CorDebugExceptionObjectStackFrame>();
          if (earlier.Length > 0) earlier[^1].isLastForeignExceptionFrame = 1;
          thrown.CallStack = earlier.Concat(frames.Take(caught ? frames.ToList().IndexOf(handler) + 1 : frames.Count)
            .Select(f => new CorDebugExceptionObjectStackFrame { pModule = f.Function.Module, ip = f.Function.Address + f.Offset, methodDef = (uint) f.Function.Token }))
            .ToList();
        }
        return cb => cb.OnException2(AppDomain, thread, top, (int) (top?.Offset ?? 0),
          CorDebugExceptionCallbackType.DEBUG_EXCEPTION_FIRST_CHANCE, 0);
      });
      Post(() =>
      {
        var top = thread.Top;
        return caught
          ? cb => cb.OnException2(AppDomain, thread, handler, (int) handlerOffset, CorDebugExceptionCallbackType.DEBUG_EXCEPTION_CATCH_HANDLER_FOUND, 0)
          : cb => cb.OnException2(AppDomain, thread, top, (int) (top?.Offset ?? 0), CorDebugExceptionCallbackType.DEBUG_EXCEPTION_UNHANDLED, 0);
      });
      if (!caught) return;
      Post(() => cb => cb.OnExceptionUnwind2(AppDomain, thread, CorDebugExceptionUnwindCallbackType.DEBUG_EXCEPTION_UNWIND_BEGIN, 0));
      Post(() =>
      {
        if (thread.CurrentException != exception) return null; // intercepted by the debugger
        while (thread.Top != handler) thread.Pop();
        handler.Offset = handlerOffset;
        thread.CurrentException = null;
        return null;
      });
    }

    private static (StandInFrame, uint)? FindHandler(IReadOnlyList<StandInFrame> frames, ICorDebugValue exception)
    {
      var names = new HashSet<string>();
      for (var c = ((StandInType) exception.GetExactType()).Class; c != null; c = c.Base) names.Add(c.FullName);
      foreach (var frame in frames)
      {
        var module = frame.Function.Module;
        var rva = module.Metadata.GetMethodDefinition((MethodDefinitionHandle) MetadataTokens.EntityHandle(frame.Function.Token)).RelativeVirtualAddress;
        if (rva == 0) continue;
        foreach (var region in module.PE.GetMethodBody(rva).ExceptionRegions)
          if (frame.Offset >= region.TryOffset && frame.Offset < region.TryOffset + region.TryLength &&
              (region.Kind == ExceptionRegionKind.Filter || region.Kind == ExceptionRegionKind.Catch && names.Contains(TypeNames.Of(module.Metadata, region.CatchType))))
            return (frame, (uint) region.HandlerOffset);
      }
      return null;
    }

    // Driver: the debuggee sends a custom debugger notification object; the debugger hears of it only when it enabled
    // notifications of the object's class.
    public void SendCustomNotification(StandInThread thread, ICorDebugValue notification) => Post(() =>
    {
      if (!myNotified.Contains(((StandInType) notification.GetExactType()).Class)) return null;
      return cb => cb.OnCustomNotification(thread, AppDomain);
    });

    public StandInValue Value(object primitiveOrString) => Heap.Value(primitiveOrString);

    public StandInObjectValue NewObject(string typeFullName, params StandInType[] typeArgs) =>
      Heap.NewObject(ResolveClass(typeFullName), typeArgs);

    public StandInArrayValue NewArray(StandInType elementType, params uint[] dims) => Heap.NewArray(elementType, dims);

    public int Stop(uint timeout)
    {
      lock (myLock)
      {
        if (myEnded) return StandInRuntime.CORDBG_E_PROCESS_TERMINATED;
        myStopCount++;
        return 0;
      }
    }

    public int Continue(int isOutOfBand)
    {
      lock (myLock)
      {
        if (myEnded) return StandInRuntime.CORDBG_E_PROCESS_TERMINATED;
        if (myStopCount == 0) return StandInRuntime.E_FAIL;
        if (--myStopCount > 0) return 0;
        foreach (var thread in myThreads) thread.OnContinue();
        Monitor.PulseAll(myLock);
        return 0;
      }
    }

    public int IsRunning(out int isRunning) { lock (myLock) isRunning = myStopCount == 0 && !myEnded ? 1 : 0; return 0; }

    public int Terminate(uint exitCode)
    {
      try
      {
        RealProcess.Kill(true);
        RealProcess.WaitForExit(10000);
      }
      catch (InvalidOperationException) { }
      OnRealExit();
      return 0;
    }

    public int Detach()
    {
      lock (myLock)
      {
        if (myEnded) return StandInRuntime.CORDBG_E_PROCESS_TERMINATED;
        myEnded = true;
        myStopCount = 0;
        Monitor.PulseAll(myLock);
      }
      StandInRuntime.Forget(this);
      return 0;
    }

    public int GetID(out int pid) { pid = Pid; return 0; }

    public uint? GetPid() => (uint) Pid;

    public int GetHandle(out IntPtr handle) { handle = RealProcess.Handle; return 0; }

    public int GetHelperThreadID(out int threadId) { threadId = 0; return 0; }

    public int GetThread(int threadId, out ICorDebugThread thread)
    {
      lock (myLock) thread = myThreads.FirstOrDefault(t => t.Id == (uint) threadId);
      return thread == null ? StandInRuntime.E_INVALIDARG : 0;
    }

    public ICorDebugThread[] GetThreads() { lock (myLock) return myThreads.ToArray<ICorDebugThread>(); }

    public int IsTransitionStub(ulong address, out int isStub) { isStub = 0; return 0; }

    public int ReadMemory(ulong address, uint size, byte[] buffer, out uint read) =>
      Heap.Memory.Read(address, size, buffer, out read);

    public int WriteMemory(ulong address, uint size, byte[] buffer, out uint written) =>
      Heap.Memory.Write(address, size, buffer, out written);

    public int GetThreadContext(uint threadId, uint size, byte[] context)
    {
      lock (myLock)
      {
        if (myThreads.All(t => t.Id != threadId)) return StandInRuntime.E_INVALIDARG;
        if (myContexts.TryGetValue(threadId, out var saved)) Array.Copy(saved, context, Math.Min(Math.Min(size, context.Length), saved.Length));
      }
      return 0;
    }

    public int SetThreadContext(uint threadId, uint size, byte[] context)
    {
      lock (myLock)
      {
        if (myThreads.All(t => t.Id != threadId)) return StandInRuntime.E_INVALIDARG;
        myContexts[threadId] = context.Take((int) size).ToArray();
      }
      return 0;
    }

    public int ClearCurrentException(int threadId)
    {
      if (GetThread(threadId, out var thread) < 0) return StandInRuntime.E_INVALIDARG;
      ((StandInThread) thread).CurrentException = null;
      return 0;
    }

    public int SetEnableCustomNotification(ICorDebugClass cls, bool enable)
    {
      lock (myLock)
        if (enable) myNotified.Add((StandInClass) cls);
        else myNotified.Remove((StandInClass) cls);
      return 0;
    }

    public ICorDebugValue GetObject(ulong address) =>
      Heap.ObjectAt(address) ?? throw new COMException("No object at the address", StandInRuntime.E_INVALIDARG);

    public int SetUnmanagedBreakpoint(ulong address, uint bufsize, byte[] buffer, out uint bufLen)
    {
      bufLen = 0;
      return StandInRuntime.E_NOTIMPL;
    }

    public int ClearUnmanagedBreakpoint(ulong address) => StandInRuntime.E_NOTIMPL;
  }

  public sealed class StandInAppDomain : ComObject, ICorDebugAppDomain
  {
    private readonly StandInProcess myProcess;
    internal StandInAppDomain(StandInProcess process) { myProcess = process; }
    public int Stop(uint timeout) => myProcess.Stop(timeout);
    public int Continue(int isOutOfBand) => myProcess.Continue(isOutOfBand);
    public int IsRunning(out int isRunning) => myProcess.IsRunning(out isRunning);
    public int Terminate(uint exitCode) => myProcess.Terminate(exitCode);
    public string GetName() => "DefaultDomain";
    public uint GetID() => 1;
  }

  // An exception the driver's CallFunction code throws to end a func-eval with an exception object.
  public sealed class StandInException : Exception
  {
    public StandInException(ICorDebugValue exceptionObject) { ExceptionObject = exceptionObject; }
    public ICorDebugValue ExceptionObject { get; }
  }
}
