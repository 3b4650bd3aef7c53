namespace Dradetor
{
  /// <summary>The tooling status names of the planning code, on the values of St.</summary>
  internal enum ToolStatus : short
  {
    OK = St.OK,
    Planned = St.OK,
    Failed = St.Err,
  }

  /// <summary>The tooling states as the engines name them, on the values of S.</summary>
  internal enum XStateEnum : short
  {
    Stopped = S.Suppressed,
    Completed = S.ToolingOK,
  }

  /// <summary>The tooling errors as the engines name them, on the values of E.</summary>
  internal enum XErrorEnum : short
  {
    Suppressed = E.Suppressed,
  }

  public static partial class PartUtils
  {
    /// <summary>
    /// The part's state from the tooling status of its machines: PartOK when no machine's tooling
    /// failed, else BendInfeasible or CutInfeasible for the first machine whose tooling failed.
    /// Toolings the user suppressed count only with withSuppressed.
    /// </summary>
    public static S GetFeasibility(this Part part, bool withSuppressed)
    {
      foreach (var tooling in part.Toolings)
      {
        if (!withSuppressed && tooling.IsUserSuppressed())
          continue;
        if (Machine.Get(tooling.MachineID) is NCMachine mac && part.GetToolingStatus(mac) == St.Err)
          return mac is BendMachine ? S.BendInfeasible : S.CutInfeasible;
      }
      return S.PartOK;
    }
  }
}
