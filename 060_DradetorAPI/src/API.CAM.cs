/*
 * Runs the CAM error check for a part on a machine and reports whether the resulting status lets
 * work proceed.
 */
using Flux.API; using MetaCAMLib;
using Dradetor.API;

namespace Dradetor.API {
using static StMC; using static StErr;

public static class CAMExtensions {

public static Status GetToolingStatus(this Part part, Machine mac, object camobj) {
  var (st, state, code) = PEngine.CheckForErrors(part.Q, camobj, mac.Q);
  return new Status(st, state, code);
}

/// <summary>
/// Warning counts as feasible as well as OK.
/// </summary>
public static bool IsFeasible(this Status status) { var sv = status.Value; return sv == EStatus.OK || sv == EStatus.Warning; }

} // CAMExtensions
} // Dradetor.API
