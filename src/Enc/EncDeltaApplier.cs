using System;
using System.Linq;
using Debugger.Common.EnC;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Enc
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class EncDeltaApplier
  {
    private readonly CorDebuggerSession mySession;

    public EncDeltaApplier(CorDebuggerSession session) => mySession = session;

    // While set, the IDE may ask for active statements of the running process.
    public bool EncModeEnabled { get; private set; }

    public bool EnabledEncPauseMode(Lifetime lifetime)
    {
      if (EncModeEnabled)
        return false;
      EncModeEnabled = true;
      lifetime.OnTermination(() => EncModeEnabled = false);
      return true;
    }

    // Hands the delta's metadata and IL to the runtime's module of the delta's MVID; false with the reason otherwise.
    public bool ApplyDeltaIfNeeded(EnCDelta delta, out string message)
    {
      var module = mySession.AppDomainsManager.GetAllAppDomains().SelectMany(d => d.GetAllModules())
        .FirstOrDefault(m => m.Metadata?.MetadataAssembly?.Id.Mvid == delta.ModuleId);
      if (module == null)
      {
        message = $"Module {delta.ModuleId} is not loaded";
        return false;
      }
      var metadata = delta.MetadataDelta ?? Array.Empty<byte>();
      var il = delta.ILDelta ?? Array.Empty<byte>();
      var hr = module.Module.QI<ICorDebugModule2>().ApplyChanges((uint) metadata.Length, metadata, (uint) il.Length, il);
      message = hr < 0 ? $"Applying changes to {module.Path} failed: 0x{hr:X8}" : null;
      return hr >= 0;
    }
  }

  // Old-to-new active statement spans of the deltas applied so far.
  public class ActiveStatementsRemappingManager
  {
  }

  public class ActiveStatementsBuilder
  {
    private readonly CorDebuggerSession mySession;
    private readonly ICorIlFrame myFrame;
    private readonly bool myIsLeaf;

    public ActiveStatementsBuilder(CorDebuggerSession session, ICorIlFrame frame, bool isLeaf)
    {
      mySession = session;
      myFrame = frame;
      myIsLeaf = isLeaf;
    }

    // The statement of the frame's IL offset in the method's current version; null when the frame has no IL offset.
    public ActiveStatement? Build()
    {
      var ip = myFrame?.GetIPAndMappingResultSafe();
      if (ip == null)
        return null;
      var function = myFrame.GetFunction();
      var metadata = mySession.AppDomainsManager.GetOrCreateModuleInfo(function.GetModule()).Metadata;
      if (metadata?.MetadataAssembly == null)
        return null;
      function.GetCurrentVersionNumber(out var version);
      return new ActiveStatement(metadata.MetadataAssembly.Id.Mvid, (int) function.GetToken(), (int) version, (int) ip.Value.IP, myIsLeaf);
    }
  }
}
