namespace Dradetor; 

public class Plannable : Bag {
    public Id JobID { get; set; }
    public Id JobItem { get; set; }
    public Id PartID { get; set; }
    public Id ToolingID { get; set; }
    public Id LytID { get; set; }
    public int MachineID { get; set; }
    public string RM { get; set; }
    public int Todo { get; set; }

    public double Width;
    public double Height;

    short mnRev = -1;
    public short Revision {
        get => mnRev;
        // Zero and negative values are stored as -1, so -1 is the only non-positive revision that
        // can be read back.
        set {
            mnRev = value;
            if (mnRev <= 0)
                mnRev = -1;
            }
        }
    public short DocRevision { get; set; }
    public EPriority Priority { get; set; }
    public int DueDate { get; set; }
    public Work Ticket { get; set; }
    public int OFlags { get; set; }
    public object Tag { get; set; }
    public int Total;
    public ERotationConstraint Rotation { get; set; }
    public override string ToString() {
        return "{0},{1},{2},{3},{4},{5},{6},{7}".Fmt(JobID, JobItem, PartID, MachineID, RM, Todo, Revision, LytID);
        }
    }
