using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 1591

namespace Dradetor.API {

public class Machine : IEquatable<Machine> {

internal readonly Dradetor.Machine Q;
internal Machine(Dradetor.Machine q) => Q = q;

/// <summary>
/// Checks the most specific type first so callers receive a CutMachine or BendMachine that they can
/// downcast.
/// </summary>
internal static Machine Wrap(Dradetor.Machine q) =>
  q is Dradetor.CutMachine cm ? new CutMachine(cm) : q is Dradetor.BendMachine bm ? new BendMachine(bm) : q is null ? null : new Machine(q);

public int ID => Q.ID;
public string Name => Q.Name;
public string Brand => Q.Brand;
public string Tech => Q.Tech.ToString();
public string Process => Q.Process.ToString();

public override bool Equals(object obj) => Equals(obj as Machine);
/// <summary>
/// Hashes the wrapped object while Equals compares ID, so two wrappers with equal IDs over
/// different objects hash differently.
/// </summary>
public override int GetHashCode() => Q.GetHashCode();

public bool Equals(Machine other) => other is not null && other.ID == ID;

public static IEnumerable<Machine> All => Dradetor.Machine.All.Select(Wrap);

/// <summary>Returns available machines</summary>
public static IEnumerable<Machine> Available => Dradetor.Machine.Available.Select(Wrap);

/// <summary>Returns the machine given the id</summary>
public static Machine Get(int idMC) => Wrap(Dradetor.Machine.Get(idMC));

} // Machine

public class BendMachine : Machine {

internal Dradetor.BendMachine Q2;
internal BendMachine(Dradetor.BendMachine q) : base(q) => Q2 = q;

internal static BendMachine Wrap(Dradetor.BendMachine bm) => bm is null ? null : new BendMachine(bm);

/// <summary>
/// Null when the ID is unknown or names a machine that is not a bend machine.
/// </summary>
public static new BendMachine Get(int id) => Machine.Get(id) as BendMachine;

public string NCExtension => Q2.NCExtension;

} // BendMachine

public class CutMachine : Machine {

internal Dradetor.CutMachine Q2;
internal CutMachine(Dradetor.CutMachine q) : base(q) => Q2 = q;

internal static CutMachine Wrap(Dradetor.CutMachine cm) => cm is null ? null : new CutMachine(cm);

/// <summary>
/// Null when the ID is unknown or names a machine that is not a cut machine.
/// </summary>
public static new CutMachine Get(int id) => Machine.Get(id) as CutMachine;

public bool IsMCAM => Q2.IsMCAM;
public string CodeSender => Q2.CodeSender;
public Dictionary<string, object> CSArgs => Q2.CSArgs;

public string NCExtension => Q2.NCExtension;

} // CutMachine

/// <summary>
/// Read-only view of one tooling analysis result for a single machine.
/// </summary>
public class Tooling {

internal Dradetor.Tooling Q;
internal Tooling(Dradetor.Tooling q) => Q = q;

/// <summary>Returns the ID of the machine used for the analysis</summary>
public int MachineID => Q.MachineID;

/// <summary>Gets if the status is Error. </summary>
public bool HasError => Q.Status == St.Error;

/// <summary>Gets if the status is OK. </summary>
public bool IsOK => Q.Status == St.OK;

/// <summary>Gets if the status is Warning. </summary>
public bool HasWarning => Q.Status == St.Warning;

/// <summary>Gets the error description. </summary>
public string ErrorDescription => XLator.XL(Q.ErrorCode);

/// <summary>Gets the status of this tooling info sa one of the enums EStatus.</summary>
public EStatus Status => Q.Status;

} // Tooling

public class CutTooling : Tooling {

internal Dradetor.CutTooling Q2;
internal CutTooling(Dradetor.CutTooling q) : base(q) => Q2 = q;

/// <summary>Gets the estimated machine time obtained from the cutting analysis. </summary>
public float EstimatedTime => Q2.EstimatedTime;

/// <summary>Gets the total cut length obtained from the cutting analysis. </summary>
public float CutLength => Q2.CutLength;

/// <summary>Gets the total number of pierces obtained from the cutting analysis. </summary>
public int PierceCount => Q2.PierceCount;

} // CutTooling

public class BendTooling : Tooling {

internal Dradetor.BendTooling Q2;
internal BendTooling(Dradetor.BendTooling q) : base(q) => Q2 = q;

/// <summary>Gets the number of ops obtained from analysing this part for bending. </summary>
public int Ops => Q2.Ops;

} // BendTooling

/// <summary>Helper class to resolve MCAM when multiple versions are installed and the use selects some of them</summary>
public static class MCAM {

/// <summary>
/// Applies the engine override from the environment before any member is used.
/// </summary>
static MCAM() => Init();

static void Init() {
  try {
    var agid = Environment.GetEnvironmentVariable("Dradetor.MCAM.EngineID", EnvironmentVariableTarget.Process);
    // A blank or non-numeric value is ignored, and lookup errors are swallowed.
    if(!agid.IsBlank() && int.TryParse(agid, out int id)) BA.AgentID = id;
  } catch { }
}

public static MetaCAMLib.IaMetaCAM Engine => Dradetor.MCAM.Engine;
/// <summary>
/// Retries Init while the engine ID is not positive, so a variable set after type initialization
/// can still take effect.
/// </summary>
public static int EngineID { get { if(Dradetor.MCAM.EngineID > 0) return Dradetor.MCAM.EngineID; Init(); return Dradetor.MCAM.EngineID; }}
public static string Dir => Dradetor.MCAM.Dir;
public static bool IsReady => Dradetor.MCAM.IsReady;

} // MCAM
} // Dradetor.API
