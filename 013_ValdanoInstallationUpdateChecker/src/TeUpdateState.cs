namespace Valdano.Installation.UpdateChecker
{
  /// <summary>
  /// Represents the update state (and also determines the associated exit code)
  /// </summary>
  public enum TeUpdateState
  {
    /// <summary>
    /// Each value doubles as the process exit code, so renumbering changes callers' results.
    /// </summary>
    Successful = 0,
    Failed = 1,
    Selfupdate = 2,
    RebootRequired = 3
  }
}
