
namespace Flux.Internal;

/// <summary>Cover a rectangular hole <see cref="PATData.Shape"/> with rectangular or slotted tools.</summary>
internal class PMRectSlugoutA : PatternMaker
{
    private List<Data>? mTools = null;
    private PATData mData;
    private int mn;

    protected override EFlags Flags => EFlags.HoleSlugout;

    /// <summary>Cover a rectangular hole <see cref="PATData.Shape"/> with larger rectangular holes. Larger Y-X in fudge factors
    /// are to be used as these punch will be rotated by 90 degrees.</summary>
    protected override void DoProcess(PATData data)
    {
        // Ensure this is a square or an elongated hole
        var argShp = data.Shape.Id;
        // Only rectangle-type shapes are handled; a square keeps len equal to wid, and R supplies
        // a separate width.
        if (!argShp.IsRectangle()) return;

        // Choose the hole dimensions
        var len = data.Shape.Args[0];
        var wid = len;
        var rot = data.Shape.Angle;
        if (argShp == ShapeId.R) wid = data.Shape.Args[1];
        var settings = data.Settings;

        // Only small slugouts
        var maxSlug = settings.MaxSlugoutSize;
        // The 0.001 tolerance keeps a hole exactly at the size or area limit from being rejected
        // by rounding.
        if (len > maxSlug + 0.001 || wid > maxSlug + 0.001) return;
        if (len * wid > settings.MaxSlugoutArea + 0.001) return;

        // Use any available rectangular or elongated tool to rotate holes in 90 degrees angles
        var straight = settings.SlugoutWithRectTool;
        mTools = null;
        mn = 0;
        mData = data;
        // The fudge values are deliberately crossed: the column count along len uses PFRectLength
        // and the row count uses PFRectWidth, because the punch length runs across the hole.
        var len2 = settings.Fudge.PFRectWidth; // These are swapped also, Fudge.RectWidth is the direction along the rectangular punch length
        var wid2 = settings.Fudge.PFRectLength;
        foreach (var tuse_ in data.PAT.Tools)
        {
            var tool = tuse_.Tool;
            var ok0 = false;
            var ok90 = false;
            // Slot tools (O) are tried only unrotated; rectangular tools are also tried at 90
            // degrees when the tool angle allows it.
            if (tool.Shape == ShapeId.O)
            {
                ok0 = tuse_.AngleOK(rot);
            }
            else if (tool.Shape == ShapeId.R)
            {
                ok0 = tuse_.AngleOK(rot);
                ok90 = tuse_.AngleOK(rot + Const.PIOver2);
            }
            if (ok0 || ok90)
            {
                tool.GetLenAndWid(out var toolLen, out var toolWid); // The tool that comes from Labels data
                if (ok0)
                {
                    var cols = settings.GetHolePunchCount(len, toolLen, wid2, false);
                    if (cols > 0)
                    {
                        // The last argument is true only for a rotated-fit request on a tool
                        // narrower than it is long, and only when SlugoutWithRectTool is off.
                        var rows = settings.GetHolePunchCount(wid, toolWid, len2, !straight && toolWid < toolLen - 0.001);
                        if (rows > 0) Add(tuse_, ok0, cols, rows);
                    }
                }
                if (ok90)
                {
                    // In the 90-degree case, tool width runs along len and tool length along wid.
                    var cols = settings.GetHolePunchCount(len, toolWid, wid2, !straight && toolWid < toolLen - 0.001);
                    if (cols > 0)
                    {
                        var rows = settings.GetHolePunchCount(wid, toolLen, len2, false);
                        if (rows > 0) Add(tuse_, false, cols, rows);
                    }
                }
            }
        }

        // Set up tooling
        if (mTools is not null)
        {
            // After sorting, index mn (reset to 0) selects the candidate with the fewest hits.
            mTools.Sort();
            MakeTooling(data);
        }
    }

    private struct Data : IComparable<Data>
    {
        public PToolUsable ToolUse;
        public bool Straight;
        public int Cols;
        public int Rows;

        /// <summary>
        /// Orders by total hits (cols × rows), fewest first. On a tie, a used tool sorts before an
        /// unused one, because an unused tool returns 1.
        /// </summary>
        public int CompareTo(Data other)
        {
            // We want to sort from less punch to greatest punch (cols*rows)
            var comp = (Cols * Rows).CompareTo(other.Cols * other.Rows);
            if (comp != 0) return comp;

            // We prefer not used punches
            if (ToolUse.Used != other.ToolUse.Used)
            {
                return !ToolUse.Used ? 1 : -1;
            }

            return 0;
        }
    }

    private void Add(PToolUsable tuse, bool straight, int cols, int rows)
    {
        mTools ??= [];
        mTools.Add(new Data { ToolUse = tuse, Straight = straight, Cols = cols, Rows = rows });
    }

    private void MakeTooling(PATData hole)
    {
        var item = mTools![mn];
        // Unrotated candidates take the hole angle; rotated ones add 90 degrees before the tool's
        // own angle rule is applied.
        var angle = item.ToolUse.GetToolAngle(hole.Shape.Angle + (item.Straight ? 0d : Const.PIOver2));
        Add(item.ToolUse, new GridPunch(mData.Ent, mData.Tech.Config, item.ToolUse.Tool,
                                        angle, hole.Shape, item.Cols, item.Rows));
    }
}

/// <summary>Cover the circular hole <see cref="PATData.Shape"/> with a smaller circular nibbling tool.</summary>
internal partial class PMRoundSlugoutA : PatternMaker
{
    private List<PToolUsable>? mTools = null;
    private int mn;

    protected override EFlags Flags => EFlags.HoleSlugout;

    /// <summary>Cover the circular hole <see cref="PATData.Shape"/> with a circular tool that has a diameter of our choice.</summary>
    protected override void DoProcess(PATData data)
    {
        // Only circular holes to punch
        if (data.Shape.Id != ShapeId.C) return;
        // Args[0] is the radius, so diam is twice it.
        var diam = data.Shape.Args[0] * 2;

        var iMax = 0; // Index of the largest inner tool
        mTools = null;
        mn = 0;
        foreach (var tuse2 in data.PAT.Tools)
        {
            var tool = tuse2.Tool;
            if (tool.Shape == ShapeId.C && tool.Nibbling)
            {
                var dst = tool.Params[0];
                // The tool diameter must lie between half and 90% of the hole diameter. For a 20
                // mm hole, tools from 10 to 18 mm qualify.
                if (dst >= diam * 0.5 - 1e-6 && dst <= diam * 0.9)
                {
                    mTools ??= [];
                    mTools.Add(tuse2);
                    // The largest candidate is tracked so it can be moved to the front and tried
                    // first.
                    if (dst > mTools[iMax].Tool.Params[0]) iMax = mTools.Count - 1;
                }
            }
        }

        // Set up tooling
        if (mTools is not null)
        {
            // Moving the largest tool to index 0 makes MakeTooling, with mn equal to 0, start with
            // it.
            mTools.Insert(0, mTools.Pop(iMax)); // Optimize outer diameter
            MakeTooling(data);
        }
    }
}
