// The debugger that UwpActivationUtils registers for a package: package activation runs it as
// `JetBrains.Uwp.Launcher.exe <pipe postfix> -p <pid> -tid <tid>`; it hands `pid:tid` (UTF-16) to the back end
// through the pipe that UwpActivationUtils.GetPipeName(postfix) names.
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Threading;

var postfix = args[0];
string Option(string name) => args[Array.IndexOf(args, name) is >= 1 and var i ? i + 1 : throw new ArgumentException("No " + name)];
// The pipe's name is the back end's own, from its assembly beside this program.
var pipeName = (string)Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Mono.Debugging.Win32.dll"))
  .GetType("Mono.Debugging.Win32.UwpActivationUtils")!.GetMethod("GetPipeName")!.Invoke(null, [int.Parse(postfix)])!;
using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out);
// The back end gives up after UwpActivationUtils.TimeOutMs; don't outlive it for long.
using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
try
{
  pipe.WaitForConnectionAsync(timeout.Token).Wait();
}
catch (AggregateException)
{
  return 1;
}
var bytes = Encoding.Unicode.GetBytes($"{Option("-p")}:{Option("-tid")}");
pipe.Write(bytes, 0, bytes.Length);
pipe.Flush();
return 0;
