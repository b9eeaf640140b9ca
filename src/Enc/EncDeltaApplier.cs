using System;
using Debugger.Common.EnC;
using JetBrains.Lifetimes;
using Mono.Debugging.Autofac;
using Mono.Debugging.Win32.Frames;

namespace Mono.Debugging.Win32.Enc
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class EncDeltaApplier
  {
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

    public bool ApplyDeltaIfNeeded(EnCDelta delta, out string message) => throw new NotImplementedException();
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
