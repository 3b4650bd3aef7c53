/*
 * Builds API status objects around a network status, either from given parts or from an error
 * code.
 */
namespace Dradetor.API {
using static Dradetor.StMC; using static Dradetor.StErr;

#pragma warning disable CS1591
public class Status {

Dradetor.Net.Status Q;
internal Status(St st, S state, E errorCode) => Q = new Dradetor.Net.Status(st, state, errorCode);

public EStatus Value => Q.Value;

public void Reset() => Q.Reset();

public string ToS() => Q.ToS();

public override string ToString() => Q.ToString();

public static Status New(ErrorCode error, bool warning = false) {
  St st; S state = (S)(-1); E code = error; st = (St)(-1);
  // Cut errors get state Cut, OK codes get state Mter, and other codes throw; with warning set, an
  // error state becomes Mter with status Warning.
  if(code.IsCutError()) state = StMC.Cut;
  else if(code.IsOK()) state = StMC.Mter;
  else throw new APIException(ErrorCodeUnknown);
  if((int)st == -1) st = state.IsOK() ? St.OK : St.Error;
  if(warning && state.IsError()) { state = StMC.Mter; st = St.Warning; }
  return new(st, state, code);
}

} // Status
#pragma warning restore CS1591

} // Dradetor.API
