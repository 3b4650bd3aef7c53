
/*
 * Holds one boolean flag for each of a bend cell's bodies, some as single fields and some as
 * arrays with one entry per item. Reset clears every flag between uses, and resizes the arrays
 * whose lengths depend on the current model and cell.
 */
namespace Flux;

public class BCrashState(BendTech tech) {
    private readonly BendTech mTech = tech;
    public bool ACBLaser;
    public bool ACBDisk;
    public bool Body;
    public readonly bool[] BendAid = new bool[12];
    public bool Clamp;
    public bool Dispenser;
    public bool Guard;
    public bool Table;
    public bool Ram;
    public readonly bool[] Regrips = new bool[2];
    public bool[] Model = [];
    public readonly bool[] Robot = new bool[7];
    public bool Gripper;
    public bool Floor;
    public bool[] Mounts = [];
    public bool[] Furniture = [];
    public readonly bool[] Gauges = new bool[12];
    public bool SSTable;
    public bool SwivelUnit;
    public bool Deposit;

    /// <summary>
    /// Reallocates Model, Mounts and Furniture only when their lengths differ from the requested
    /// counts, so repeated calls with the same counts reuse the arrays. The fixed-size arrays keep
    /// their lengths. Every single flag and every array is then cleared.
    /// </summary>
    public void Reset(int cEnts, int cMounts, int cComponents, int cDeposits) {
        if( Model.Length != cEnts ) {
            Model = new bool[cEnts];
        }
        if( Mounts.Length != cMounts ) {
            Mounts = new bool[cMounts];
        }
        if( Furniture.Length != cComponents ) {
            Furniture = new bool[cComponents];
        }
        Body = Table = Ram = Gripper = Floor = Guard = Clamp = ACBDisk = ACBLaser = false;
        Dispenser = SSTable = SwivelUnit = Deposit = false;
        Regrips.Clear();
        Model.Clear();
        Robot.Clear();
        Furniture.Clear();
        Mounts.Clear();
        Gauges.Clear();
        BendAid.Clear();
    }

    public void Reset() {
        // Counts come from the owning tech; a missing setup or cell gives zero mounts or
        // components, which leaves those arrays empty.
        Reset(mTech.Ents.Length, mTech.SimOp.Setup?.Mounts.Count ?? 0, mTech.Cell?.Components.Count ?? 0, mTech.Cell?.Deposits.Count ?? 0);
    }
}
