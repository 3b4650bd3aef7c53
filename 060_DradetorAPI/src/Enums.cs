// Dradetor.API's own enums and the short names its status code uses.
global using EStatus = Dradetor.St;
global using ErrorCode = Dradetor.E;
global using EGrain = Flux.API.EGrain;

namespace Dradetor.API {

/// <summary>Options of Repo.ImportJob; each value is the matching option of the job import.</summary>
[System.Flags]
public enum EImportJob {
  None = ENewJob.Default,
  Assembly = ENewJob.Assembly,
  OVERWRITE = ENewJob.ForceParts,
} // EImportJob

} // Dradetor.API

namespace Dradetor {

/// <summary>States a MetaCAM tooling check ends in.</summary>
public static class StMC {
  /// <summary>The part can't be cut (a cutting error code).</summary>
  public const S Cut = S.CutInfeasible;
  /// <summary>The tooling is done (OK, or a warning).</summary>
  public const S Mter = S.ToolingOK;
} // StMC

/// <summary>Messages of the API's status errors.</summary>
public static class StErr {
  public const Str ErrorCodeUnknown = Str.UnsupportedErrorCode;
} // StErr

} // Dradetor
