using JetBrains.Lifetimes;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Win32.ClrDebugging;

namespace Mono.Debugging.Win32.ComInterfacesImpl
{
  // The data target of a dump: reads the target's memory through ClrMD's reader.
  public class CorDebugDataTargetImpl
  {
    public CorDebugDataTargetImpl(IDataReader reader) => Reader = reader;

    public IDataReader Reader { get; }
  }

  // Finds the runtime's debugging libraries (DAC, DBI) of a dump for as long as the lifetime lives.
  public class CLRDebuggingLibraryProviderImpl
  {
    public CLRDebuggingLibraryProviderImpl(Lifetime lifetime, DumpBinaryLocator binaryLocator)
    {
      Lifetime = lifetime;
      BinaryLocator = binaryLocator;
    }

    public Lifetime Lifetime { get; }

    public DumpBinaryLocator BinaryLocator { get; }
  }
}
