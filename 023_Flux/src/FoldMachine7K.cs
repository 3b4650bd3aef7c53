/*
 * Describes a 7K-type folding machine through fixed dimensions and strokes, lazily loaded crash
 * outlines and meshes, and a rear plier check. PostLoad accepts only known control types and sets
 * their capability flags. GetRearPlierScore builds on RearPlierSpans, which are cut from the plier
 * outline, and on the pushed plier outline to find where the pliers meet a part outline and how
 * many plier sides engage it.
 */
#pragma warning disable CS1591, BAP001
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public class FoldMachine7K : FoldMachine
{
    private FoldMachine7K() { }

    [PostLoad]
    private void PostLoad()
    {
        // B37, B34 and B43 set both newer-control flags, B32 sets none, and any other control type
        // throws.
        switch (ControlType)
        {
            case "B37" or "B34" or "B43": mFlags |= EFlags.B34orNewer | EFlags.B33orNewer; break;
            case "B32": break;
            default: throw new BadCaseException(ControlType);
        }
    }

    public Pline[] BGCrashShape
    {
        get
        {
            if (_bgCrashShape == null)
            {
                var a = LoadPline("BGCrash");
                // Adds a mirrored copy, reversed to restore the winding the mirror flips, so both
                // sides of the crash shape are covered.
                var b = a.Clone().Xform(Matrix2.HMirror).Reverse().Freeze();
                _bgCrashShape = new[] { a, b };
            }

            return _bgCrashShape;
        }
    }
    private Pline[] _bgCrashShape;

    public const int RotorYMaxENWEngage = -500;
    public const int RotorYMaxENW = -580;
    public const int RotorClearLSupport = 5;

    public static double MinPartDYForRearPliers => 145;

    public DRange RotorY => mRotorY;
    private readonly DRange mRotorY = new DRange(-1860, -710);
    public DRange RotorZ => mRotorZ;
    private readonly DRange mRotorZ = new DRange(-5, 227);
    // ReSharper disable once InconsistentNaming
    public override Collider RotorCollider =>
        _rotorCollider ??= new(FX.LoadMeshes($"mc:{IdN}/Model/TRotorCrash.mesh"));
    private Collider _rotorCollider;
    // ReSharper disable once InconsistentNaming
    public override Collider RFrameCollider
    {
        get
        {
            if (_rFrameCollider == null)
            {
                // Machines with a front gauge load a different frame mesh.
                _rFrameCollider = HasFrontGauge
                    ? new(FX.LoadMeshes($"mc:{IdN}/Model/RFrameCrash.mesh"))
                    : new(FX.LoadMeshes($"mc:{IdN}/Model/RotorFrame.mesh"));
            }
            return _rFrameCollider;
        }
    } private Collider _rFrameCollider;

    public float RotateMargin => mRotateMargin;
    private readonly float mRotateMargin = 159;
    public float ReleaseMargin => mReleaseMargin;
    private readonly float mReleaseMargin = 50;

    public float RearPliersPosY => mRearPliersPosY;
    private readonly float mRearPliersPosY = 506;
    public float RearPliersPosZ => mRearPliersPosZ;
    private readonly float mRearPliersPosZ = 57;
    public float RearPliersDepth => mRearPliersDepth;
    private readonly float mRearPliersDepth = 12;
    public float RearPlierDisengage => mRearPlierDisengage;
    private readonly float mRearPlierDisengage = 40;

    private Pline RearPlierOutline => _rearPlierOutline ??= LoadPline("PlierOutline");
    private Pline _rearPlierOutline;
    private Pline RearPlierPushedOutline => _rearPlierOutlinePushed ??= LoadPline("PlierOutlinePushed");
    private Pline _rearPlierOutlinePushed;

    /// <summary>
    /// The result feeds FLoadStage.RearPlierScore, and plierEdgeY becomes its rear plier edge.
    /// </summary>
    public int GetRearPlierScore(Pline pline, out double plierEdgeY)
    {
        // 0 = no plier span in, 1 = one plier side in, 2 = both plier sides in
        var spans = RearPlierSpans;
        // Starts below any Y and raises it to the highest edge crossing the plier span ends.
        double py = double.MinValue;
        foreach (var x in spans.SelectMany(a => new[] { a.Min, a.Max }))
        {
            // Each span end casts a vertical line from Y -100 to 100 through the part outline.
            var list = pline.GetIntersections(new(x, -100), new(x, 100));
            foreach (var (p, _) in list)
                py = Math.Max(py, p.Y);
        }
        // Below -9999 means no edge crossed a span end, so the top edge is used.
        if (py < -9999) py = pline.Bound.YMax; // no edge at all
        // The outline is shifted so its edge sits 0.1 above py, then tested against the pushed
        // plier outline.
        if (PlinesCrasher.Crashing(pline.DiscretizeP(Geo.TessErr), Vector2.Zero, new[] { RearPlierPushedOutline }, new(0, py + 0.1)))
            py = pline.Bound.YMax; // overlaps pushed plier: pliers would free due to initial drop
        var app = 0;
        foreach (var seg in pline.Segs)
        {
            // Only horizontal segments at the edge height, within 1, can touch a plier.
            if (!seg.A.Y.EQ(py, 1) || !seg.B.Y.EQ(py, 1)) continue;
            var xr = new DRange(seg.A.X, seg.B.X);
            foreach (var sp in spans)
            {
                if (!xr.Overlaps(sp)) continue;
                // Each touched span sets a bit by its middle: below -400 gives 1, below 0 gives 2,
                // below 400 gives 4, and otherwise 8.
                app |= sp.Mid switch { < -400 => 1, < 0 => 2, < 400 => 4, _ => 8 };
            }
        }
        plierEdgeY = py;
        // A lone outermost span counts as no contact. For example, 1 alone scores 0, while 1|4
        // scores 2.
        if (app is 1 or 8) app = 0;
        var app1 = 0 != (app & (1 | 2));
        var app2 = 0 != (app & (4 | 8));
        if (app1 && app2) return 2;
        if (app1 || app2) return 1;
        return 0;
    }

    public float BackUnloadPosY => mBackUnloadPosY;
    private readonly float mBackUnloadPosY = 335;

    private DRange[] RearPlierSpans
    {
        get
        {
            if (_rearPlierSpans == null)
            {
                // Spans come from the plier outline segments lying on Y 0, each passed through
                // InflatedL with -8, and are sorted by Min.
                var outset = 8;
                var list = new List<DRange>();
                foreach (var seg in RearPlierOutline.Segs)
                {
                    if (!seg.A.Y.IsZero() || !seg.B.Y.IsZero()) continue;
                    list.Add(new DRange(seg.A.X, seg.B.X).InflatedL(-outset));
                }
                _rearPlierSpans = list.OrderBy(a => a.Min).ToArray();
            }
            return _rearPlierSpans;
        }
    }
    private DRange[] _rearPlierSpans;

    public readonly FGConfig FrontG = new FGConfig();
    /// <summary>Front gauge configuration</summary>
    public class FGConfig
    {
        public readonly float PosY = -3454;
        public Vector2 Margin = new Vector2(14, 8);
        public Vector2 CenA = new Vector2(10, 4);
        public Vector2 CenB = new Vector2(4, 4);
        public DRange XStroke = new DRange(66, 1560);
        public DRange Y1Stroke = new DRange(-50, 50);
        public DRange Y2Stroke = new DRange(0, 0);
    }

    public const float Suction2YPos = -2300; // suction cup vs. 7040 setup table folds (last pkg gen)
}
