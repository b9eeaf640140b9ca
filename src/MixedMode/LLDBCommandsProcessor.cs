/*
 * Serves requests coming from the LLDB side on a dedicated thread that runs while the debugger
 * session lifetime is alive. The thread polls MemoryMapperManager for a request, unpacks its
 * payload and offers it to each registered helper command. Every command that accepts it is
 * executed and hands its result back through the same MemoryMapperManager. Commands that need the
 * session's main thread are queued there, while the polling thread blocks on a
 * TaskCompletionSource that ExecuteCommand completes. Requests are therefore handled one at a
 * time, in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Diagnostics;
using JetBrains.Threading;
using JetBrains.Util;
using Mono.Debugging.Win32.ThreadContexts;
using Mono.Debugging.Win32.ThreadContexts.WOW64;
using Mono.Debugging.Win32.ThreadContexts.X64;
using static System.String;
using static Mono.Debugging.Win32.MixedMode.DotnetDebuggerRequest;

namespace Mono.Debugging.Win32.MixedMode
{
    public class LLDBCommandsProcessor
    {
        private readonly ILogger myLogger;
        /// <summary>
        /// Both the source of incoming requests and the sink for command replies.
        /// </summary>
        private readonly MemoryMapperManager myMemoryManager;
        /// <summary>
        /// Checked in enumeration order for each request; more than one command may match, and
        /// every match runs.
        /// </summary>
        private readonly IEnumerable<LLDBCommands.ILLDBHelperCommand> myCommands;
        private readonly CorDebuggerSession myCorDebuggerSession;

        /// <summary>
        /// Starts the processing thread as its last step, so all fields must be assigned before it.
        /// </summary>
        public LLDBCommandsProcessor(CorDebuggerSession corDebuggerSession, IEnumerable<LLDBCommands.ILLDBHelperCommand> commands, ILogger logger, MemoryMapperManager memoryManager)
        {
            myCorDebuggerSession = corDebuggerSession;
            myCommands = commands;
            myLogger = logger;
            myMemoryManager = memoryManager;

            var thread = new Thread(Process) { Name = "LLDB Frontend Commands Processor" };
            thread.Start();
        }

        /// <summary>
        /// Leaves the loop when the session lifetime ends, or when a cancellation escapes a
        /// command.
        /// </summary>
        private void Process()
        {
            while (myCorDebuggerSession.Lifetime.IsAlive)
            {
                // When no request is available, the loop checks the lifetime again and retries.
                var request = myMemoryManager.GetLLDBRequest();
                if (request.HasValue)
                {
                    var dotnetDebuggerRequest = request.Value;
                    object requestData;
                    try
                    {
                        // An unknown tag throws here; the request is logged, dropped, and polling
                        // continues.
                        requestData = dotnetDebuggerRequest.GetUnderlyingData();
                    }
                    catch (Exception e)
                    {
                        myLogger.Error(e);
                        continue;
                    }
                    
                    foreach (var lldbHelperCommand in myCommands)
                    {
                        if (lldbHelperCommand.IsApplicable(requestData))
                        {
                            myLogger.Info($"Executing {lldbHelperCommand.GetType().Name} command, request: {dotnetDebuggerRequest}");

                            try
                            {
                                object result;

                                if (lldbHelperCommand.RequiresMainThread)
                                {
                                    var tcs = new TaskCompletionSource<object>();

                                    myLogger.Info($"{lldbHelperCommand} is queued");
                                    // The lambda runs later on the main thread; ExecuteCommand
                                    // turns its outcome into the task this thread waits on.
                                    myCorDebuggerSession.QueuedTasks.QueueUserRequestToMainThread("LLDB event processing", () =>
                                    {
                                        ExecuteCommand(lldbHelperCommand, requestData, tcs);
                                    });

                                    // Waits in one-second slices only to log progress. There is no
                                    // timeout, so a main-thread command that never runs keeps this
                                    // thread here.
                                    while (tcs.Task.Wait(1000) == false)
                                    {
                                        myLogger.Info($"{lldbHelperCommand} is still pending");
                                    }
                                    myLogger.Info($"{lldbHelperCommand} was successfully processed");
                                    
                                    // If the command threw, Result rethrows it wrapped in an
                                    // AggregateException, which lands in the catch below.
                                    result = tcs.Task.Result;
                                }
                                else
                                {
                                    result = lldbHelperCommand.Execute(requestData);
                                }
                        
                                myLogger.Info($"Command {lldbHelperCommand.GetType().Name} was successfully executed");

                                // Each matching command writes its own reply through the memory
                                // manager.
                                lldbHelperCommand.SendRequest(result, myMemoryManager);
                            }
                            catch (Exception e)
                            {
                                // A failure in one command is logged and the next command still
                                // runs. If IsOperationCanceled reports cancellation, the exception
                                // is rethrown and ends Process.
                                myLogger.Error(e);
                                if (e.IsOperationCanceled())
                                    throw;
                            }
                        }
                    }
                }
            }
        }

        private void ExecuteCommand(LLDBCommands.ILLDBHelperCommand command, Object request, TaskCompletionSource<object> taskCompletionSource)
        {
            // Must run on the main thread, where the queued request executes it.
            myCorDebuggerSession.QueuedTasks.AssertMainThread();
            try
            {
                // Both the result and any exception go into the task source, so the waiting
                // processor thread is released either way.
                var result = command.Execute(request);
                taskCompletionSource.SetResult(result);
            }
            catch (Exception e)
            {
                taskCompletionSource.SetException(e);
            }
        }
    }
}
