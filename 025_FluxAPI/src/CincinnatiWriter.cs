/*
 * Writes a part's bend program as press brake XML. Generate opens the Document and
 * PressBrakeProgram blocks and writes the general settings, the upper and lower tool lists and one
 * Step per bend, then adds a PressBrakePart block with the unfolded flanges. All output goes into
 * the single XDoc D through nested XBlock scopes, so each block's content is written while its
 * using scope is open. OutToolInfo numbers the tools and stores mount index to ID in mMap, which
 * OutBends reads, so the tool pass must run first. Lengths go from millimetres to inches at three
 * decimals, and many machine-specific values are copied by name from the machine's Extra settings.
 */
using static Flux.E3Plane;
using Flux.Hex;
using System.Linq;

namespace Flux.API;

/// <summary>
/// Holds one part's bend data, its machine and the XML being built; each instance collects state
/// for a single Generate call.
/// </summary>
internal class CincinnatiWriter
{
    private readonly BendTech mTech;
    private readonly PartInfo mInfo;
    private readonly BendMachine mMC;
    /// <summary>
    /// Root of the output; every Set, Push and XBlock below writes into the element that is
    /// currently open here.
    /// </summary>
    private readonly XDoc D = XDoc.Make();
    /// <summary>
    /// Maps a mount's Index to the 1-based ID written in ToolSetup; the numbering restarts at 1 for
    /// the lower tools, so an ID is only unique within its upper or lower list. Dictionary.Add
    /// throws if an index arrives a second time, so a second Generate on the same instance would
    /// fail in OutToolInfo.
    /// </summary>
    private readonly Dictionary<int, int> mMap = [];

    public CincinnatiWriter(Part part)
    {
        mTech = part.BendTech;
        mInfo = part.Info;
        mMC = mTech.Machine;
    }

    public String Generate()
    {
        // OutToolInfo must come before OutBends because the steps look up tool IDs in mMap;
        // OutGraphics writes PressBrakePart as a sibling of PressBrakeProgram inside Document.
        using (XBlock _ = new(D, "Document"))
        {
            using (XBlock __ = new(D, "PressBrakeProgram"))
            {
                OutGeneralInfo();
            	OutToolInfo();
            	OutBends();
        	}
            OutGraphics();
        }

        // The XML declaration is prefixed by hand, with CRLF line ends, ahead of the text form of
        // D.
        return $"<?xml version=\"1.0\" ?>\r\n{D}\r\n";
    }

    private void OutGeneralInfo()
    {
        D.Set("Version", 12)
          .Set("ProgName", mInfo.CodeFileName)
          .Set("TeachName", "");
        D.Set("PartName", mInfo.Name)
          .Set("SetupNotes", mInfo.Comments);
        // Thickness is written in inches; the material name goes through the machine's
        // MaterialMap, with the part's own material passed as the fallback.
        D.Set("MatThick", ToInch(mInfo.Thickness))
          .Set("MatType", mMC.MaterialMap.SafeGet(mTech.Material, mTech.Material));
        D.Set("RZEnabled", 1)
          .Set("FEnabled", 0)
          .Set("PartsBetween", 1)
          .Set("CBMute", 8)
          .Set("CBClamp", 8)
          .Set("ToolSelLock", 0);
        ((string[])["LeftFingerType", "RightFingerType", "LUFingerName", "LLFingerName", "RUFingerName", "RLFingerName",
                "LeftOTTContact", "RightOTTContact", "ZOffsetLeft", "ZOffsetRight"]).ForEach(CopyAttr);
        // NumSteps is the bend count, which matches the number of Step elements OutBends writes.
        D.Set("HasPart", 1)
          .Set("NumSteps", mTech.BendCount);
        CopyAttr("GageType");
    }

    private void OutToolInfo()
    {
        var mounts = mTech.Setup.Mounts;

        // Two passes over the same mounts: i = 0 writes the upper tool sets and i = 1 writes the
        // lower ones.
        for (int i = 0; i < 2; ++i)
        {
            bool isUpper = i == 0;
            string punchDieTag = isUpper
                ? "UpperToolSets"
                : "LowerToolSets";

            using (new XBlock(D, punchDieTag))
            using (new XBlock(D, "ToolList"))
            {
                // The count leaves out BAdapter mounts, but the loop below skips by Kind PunchHolder
                // or DieHolder. Count and the number of ToolSetup entries agree only while these two
                // tests pick out the same mounts.
                int count = mounts.Count(a => a.IsUpper == isUpper && a.Tool is not BAdapter);
                D.Set("Count", count);
                int id = 0;
                foreach (var mount in mounts)
                {
                    // Mounts on the other side and all holders are skipped and get no ID, so
                    // OutBends can only look up punches and dies that passed this filter.
                    bool bad = mount.IsUpper != isUpper
                               || mount.Tool.Kind is BTool.EKind.PunchHolder or BTool.EKind.DieHolder;
                    if (bad)
                        continue;
                    // Pre-increment makes IDs 1, 2, 3… in mount order within the current side.
                    mMap.Add(mount.Index, ++id);
                    using (new XBlock(D, "ToolSetup"))
                    {
                        D.Set("Name", mMC.ToolMap.SafeGet(mount.Tool.Name, mount.Tool.Name))
                          .Set("Location", ToInch(mount.XPosition));
                        D.Set("Reversed", mount.IsFlipped ? 1 : 0)
                          .Set("ID", id)
                          .Set("Length", ToInch(mount.Length))
                          .Set("NumSegs", mount.Pieces.Count);
                        // For a stacked mount, the first stack entry is taken as the holder; its
                        // name goes through ToolMap with "1" as the fallback, and its height is
                        // written in inches.
                        if (mount.ToolStack.Length > 1)
                        {
                            var t = mount.ToolStack[0].ToolName;
                            var h = mount.ToolStack[0].Tool.Height;
                            D.Set("StackedHolderType", mMC.ToolMap.SafeGet(t, "1"))
                             .Set("HolderHeight", ToInch(h));
                        }
                        // A single-piece mount writes no SegStackup; the continue still closes the
                        // ToolSetup block, because it leaves the using scope.
                        if (mount.Pieces.Count == 1)
                            continue;
                        using (new XBlock(D, "SegStackup"))
                            mount.Pieces.ForEach(a => Attr("SegEntry", "SegValue", ToInch(a.Length)));
                    }
                }
            }
        }
    }

    private void OutBends()
    {
        using (new XBlock(D, "StepData"))
        {
            // Steps follow the order of mTech.Ops up to BendCount, so Ops must hold at least
            // BendCount entries.
            for (int j = 0; j < mTech.BendCount; j++)
            {
                var op = mTech.Ops[j];
                var settings = op.Settings;
                // A zero IntAngle falls back to StartIntAngle, so a step never writes a zero angle
                // unless both are zero.
                Double a = op.IntAngle.EQ(0) ? op.StartIntAngle : op.IntAngle;

                using (new XBlock(D, "Step"))
                {
                    D.Set("RevAngle", a.Round(3));
                    D.Set("AngleAdj", settings.AngleCorrection);

    				// -1 stays in UpperID or LowerID when the op has no punch or no die.
    				Int32 uid = -1;
    				Int32 lid = -1;

                    var mounts = op.Mounts;
                    var uids = new List<Int32>();
                    var lids = new List<Int32>();
                    foreach (var mount in mounts)
                    {
                        switch(mount.Tool)
                        {
                            // With several punches or dies, the ID of the last one found is
                            // written as UpperID or LowerID, while the select lists below hold all
                            // of them.
                            case BPunch: uid = mMap[mount.Index]; uids.Add(mount.Index); break;
                            case BDie:   lid = mMap[mount.Index]; lids.Add(mount.Index); break;
                        }
                    }
                    D.Set("UpperID", uid)
                     .Set("LowerID", lid);

                    double stroke = op.OpenStroke;
                    // A zero open stroke falls back to the machine's OpenHeight.
                    if(stroke.EQ(0))
                        stroke = mMC.OpenHeight;
                    D.Set("StrokeLen", ToInch(stroke))
                     .Set("SpdChgDwn", ToInch(settings.RamZSafety))
                     .Set("SpdChgUp", ToInch(settings.RamZDecompress));

                    ((string[])["Tilt", "DownStop", "UpStop", "GageAllow", "FLeft", "FRight", "SSLeft", "SSRight"])
                     .ForEach(CopyAttr);
                     
    				// The speed is rounded to inches first and then multiplied by 60, e.g. 10 →
    				// 0.394 → 23.64.
    				D.Set("FormSpeed", ToInch(op.BendSpeed) * 60);
    				// Retract uses only the left back gauge's retraction Y.
    				D.Set("Retract", ToInch(op.BGData[0].Retraction.Y));
    				D.Set("ReturnSpd", ToInch(op.Settings.RamVOpen) * 60);

                    var bgLeft  = op.BGData[0];
                    var bgRight = op.BGData[1];
                    Point3 leftPos  = bgLeft.Position;
                    Point3 rightPos = bgRight.Position;
                    int leftSurf    = bgLeft.Surface;
                    int rightSurf   = bgRight.Surface;
                    // A negative surface index is clamped to 0 so it can index the gauge surface
                    // tables below. The finger selection takes the surfaces as given, so an unused
                    // side (-1) still counts as unused there.
                    if(leftSurf  < 0) leftSurf  = 0;
                    if(rightSurf < 0) rightSurf = 0;
                    // Only the T5Axis and T6Axis systems get a finger selection value; every other
                    // system maps to 0, and GetFingerSelectVal then returns 0.
                    int bgType      = mMC.BGSystem switch
                                      {
                                          "T5Axis" => 8,
                                          "T6Axis" => 9,
                                          _        => 0
                                      };
                    int fingSel     = GetFingerSelectVal(bgLeft.Surface, bgRight.Surface, bgType);
                    // On T5Axis both sides use the same surface, the larger index of the two, e.g.
                    // left 0 and right 2 both become 2.
                    if(bgType == 8)
                        leftSurf = rightSurf = Math.Max(leftSurf, rightSurf);
                    D.Set("GageMode", 1);

                    double xLeft  = 0, xRight  = 0;
                    double zLeft  = 0, zRight  = 0;
                    double rLeft  = 0, rRight  = 0;
                    // The machine's X, Z and R come from the gauge position's Y, X and Z plus the
                    // surface centre, and R is measured from the die height. Surface types other
                    // than these two leave the values at 0.
                    switch(mMC.Gauges[0].Surfaces[leftSurf])
                    {
                        case FlatBGSurfDef bg:   xLeft  = leftPos.Y  + bg.Cen.Y;
                            zLeft  = leftPos.X  + bg.Cen.X;
                            rLeft  = leftPos.Z  + bg.Cen.Z - op.DieHeight;
                            break;
                        case FingerBGSurfDef bg: xLeft  = leftPos.Y  + bg.Cen1.Y - bg.Rad2;
                            zLeft  = leftPos.X  + bg.Cen2.X + bg.Rad1;
                            rLeft  = leftPos.Z  + bg.Cen1.Z - op.DieHeight;
                            break;
                    }
                    switch(mMC.Gauges[1].Surfaces[rightSurf])
                    {
                        case FlatBGSurfDef bg:   xRight = rightPos.Y + bg.Cen.Y;
                            zRight = rightPos.X + bg.Cen.X;
                            rRight = rightPos.Z + bg.Cen.Z - op.DieHeight;
                            break;
                        case FingerBGSurfDef bg: xRight = rightPos.Y + bg.Cen1.Y - bg.Rad2;
                            zRight = rightPos.X + bg.Cen2.X - bg.Rad1;
                            rRight = rightPos.Z + bg.Cen1.Z - op.DieHeight;
                            break;
                    }

                    D.Set("XLeft",  ToInch(xLeft))
                     .Set("XRight", ToInch(xRight));
                    D.Set("ZLeft",  ToInch(zLeft))
                     .Set("ZRight", ToInch(zRight));
                    D.Set("RLeft",  ToInch(rLeft))
                     .Set("RRight", ToInch(rRight));

                    CopyAttr("ClampAdj");
                    int clampMode = 0;
                    // ClampMode is 2 when either gauge retracts in Y, and 0 otherwise.
                    if(op.BGData[0].Retraction.Y > 0 || op.BGData[1].Retraction.Y > 0)
                        clampMode = 2;
                    D.Set("ClampMode", clampMode);

                    int bgNo = GetBGSurfaceNo(0, leftSurf);
                    D.Set("FingGagePt",  bgNo)
                     .Set("FingerSel",   fingSel);
                    CopyAttr("ActualAng");
                    D.Set("BendLen", ToInch(op.BendLength));

                    // FingerLen is written only when the machine's RightFingerType is "2": "0.0"
                    // for surface 0, otherwise the BGS1Offset setting as given.
                    if(mMC.Extra.SafeGet("RightFingerType") == "2")
                        D.Set("FingerLen", leftSurf == 0 ? "0.0" : mMC.Extra.SafeGet("BGS1Offset"));

                    bgNo = GetBGSurfaceNo(1, rightSurf);
                    if(bgNo != 0)
                        D.Set("FingGagePt6LT", bgNo);

                    using (new XBlock(D, "UIDSelectList"))
                    {
                        D.Set("Size", uids.Count);
                        // mMap gives each mount's tool ID; this assumes every punch and die used
                        // by the op was numbered in OutToolInfo.
                        uids.ForEach(a => Attr("UID", "IntValue", mMap[a]));
                    }
                    using (new XBlock(D, "LIDSelectList"))
                    {
                        D.Set("Size", lids.Count);
                        lids.ForEach(a => Attr("LID", "IntValue", mMap[a]));
                    }
                    using (new XBlock(D, "ProgOutputs"))
                        for (int i = 0; i < 8; i++)
                            D.PushPop("ProgOutData", "");
                }
            }
        }
    }

    /// <summary>
    /// Surfaces come in raw: -1 means the side is unused and 2 means an over-the-top contact. On
    /// T5Axis the GageMount setting picks between two value sets, single side 3/5 or 4/6 and both
    /// sides non-OTT 1 or 2; a single OTT side and a mixed pair give 0. With neither side used,
    /// both OTT flags are false, so T5Axis returns 1 or 2 and T6Axis returns 3.
    /// </summary>
    private int GetFingerSelectVal(int leftBg, int rightBg, int bgType)
    {
        bool left     = leftBg  != -1;
        bool right    = rightBg != -1;
        bool leftOTT  = leftBg  == 2;
        bool rightOTT = rightBg == 2;

        switch (bgType)
        {
            case 8: // T5Axis
                var gm = mMC.Extra.SafeGet("GageMount").ToInt();
                if (gm == 0)
                {
                    if (left && !right)
                        return leftOTT ? 0 : 3;
                    if (!left && right)
                        return rightOTT ? 0 : 5;
                    if (leftOTT && rightOTT)
                        return 0;
                    if (!leftOTT && !rightOTT)
                        return 1;
                }
                else
                {
                    if (left && !right)
                        return leftOTT ? 0 : 4;
                    if (!left && right)
                        return rightOTT ? 0 : 6;
                    if (leftOTT && rightOTT)
                        return 0;
                    if (!leftOTT && !rightOTT)
                        return 2;
                }
                return 0;

            case 9: // T6Axis
            case 14: //HAF
                if (left && !right)
                    return leftOTT ? 0 : 6;
                if (!left && right)
                    return rightOTT ? 1 : 7;
                // Reached with both sides used or neither: left OTT gives 2 or 4 by the right
                // side, right OTT alone gives 5, neither OTT gives 3.
                if (leftOTT)
                    return rightOTT? 2 : 4;
                if (!rightOTT)
                    return 3;
                return 5;
		}
        return 0;
    }

    /// <summary>
    /// Surfaces above 2 are offset by 9, e.g. 3 → 12. Surface 2 reads the OTT contact setting for
    /// that side. Surfaces 0 and 1 add 1 when BGIndex is "1", otherwise 10, e.g. 1 → 2 or 11.
    /// </summary>
    private int GetBGSurfaceNo(int bg, int bgSurf)
    {
        if (bgSurf > 2)
            return bgSurf + 9;
        if(bgSurf == 2)
            return mMC.Extra.SafeGet(bg == 0 ? "LeftOTTContact" : "RightOTTContact").ToInt();
        return bgSurf + (mMC.Extra.SafeGet("BGIndex") == "1" ? 1 : 10);
    }

    void OutGraphics()
    {
    	// Unfolds the model into flat planes; a result other than OK aborts the whole Generate
    	// with an APIException.
    	var unfolder = new Flux.AltUnfolder(mTech.Q.Model, mTech.Machine.MinSegLen, 0, false);
    	var res = (EResult)unfolder.Process();
        if (res != EResult.OK)
            throw new APIException(res);

        // This using declaration keeps PressBrakePart open until the method ends, so all the
        // flanges land inside it.
        using var _ = new XBlock(D, "PressBrakePart");

        // Sequence numbers of the program's ops in step order; a bend's BendSeq is its 1-based
        // position here, e.g. a bend whose SeqNo is third in the list gets 3.
        var ops = mTech.Ops.Select(a => a.Q.SeqNo).ToList();

        D.Set("Version", 2)
         .Set("FlangeCount", unfolder.Planes.Count)
         .Set("MatThick", ToInch(mInfo.Thickness))
         .Set("FingerSelPref", 3);

        using(new XBlock(D, "Flanges"))
        for (int i = 0; i < unfolder.Planes.Count; i++)
        {
            var plist = unfolder.Planes[i];

            // create transform
            var parentOver = unfolder.Overlaps.FirstOrDefault(a => a.Plane2 == i);
            var baseSeg = plist.First().Segs.First();
            if (parentOver is not null)
                baseSeg = plist[parentOver.Contour2][parentOver.Edge2];
            // The transform moves the base segment's midpoint to the origin and rotates by -π/2
            // minus the segment's angle, e.g. a segment at angle 0 is turned by -90°. Every
            // contour of the plane is transformed before its bound, bend points and outline are
            // written.
            Flux.Point2 mid = baseSeg.A.Midpoint(baseSeg.B);
            var matrix = Flux.Matrix2.Translation(-mid.X, -mid.Y);
            Double rot = -0.5 * Math.PI - baseSeg.A.AngleTo(baseSeg.B);
            matrix *= Flux.Matrix2.Rotation(rot);
            plist.ForEach(a => a.Xform(matrix));

            // Overlaps with Plane1 == i are the bends leaving this flange; BendCount is their
            // count.
            var overs = unfolder.Overlaps.Where(a => a.Plane1 == i).ToList();

            using (new XBlock(D, "Flange"))
            {
                D.Set("Version", 5)
                 .Set("FlangeID", i + 1);
                // Dimension and width come from the bound of the first contour only, after the
                // transform.
                D.Set("FlangeDim", ToInch(plist.First().Bound.Width))
                 .Set("FlangeWidth", ToInch(plist.First().Bound.Height));
                D.Set("Editable", 1)
                 .Set("BendCount", overs.Count)
                 .Set("TopListCount", plist.Count);
                D.Set("FlangeWidthDisp", 0)
                 .Set("FlangeSource", 1)
                 .Set("OrgSegListCount", 0);
                D.Set("AdjustValue", 0)
                 .Set("IntBend", 0);

                using (new XBlock(D, "BendList"))
                {
                    foreach (var over in overs)
                    {
                        var flex = over.Flex;
                        // The bend is the first op in Q.Ops that owns this flex's UID; First
                        // throws if no op owns it.
                        var bend = mTech.Q.Ops.First(a => a.Flexes.Any(b => b.UID == over.Flex.UID));
                        var etAngle = Math.PI - bend.EndTurnAngle;
                        // The angle is π minus the end turn angle, in degrees, and negated for
                        // mountain flexes, e.g. an end turn angle of π/2 gives 90, or -90 for a
                        // mountain; hems are written as 1.
                        var angle = (etAngle * (flex.IsMountain ? -1 : 1)).R2D();
                        if (bend.IsHem || bend.IsHemPrebend)
                            angle = 1;

                        using (new XBlock(D, "Bend"))
                        {
                            D.Set("Version", 9)
                             .Set("BendLength", ToInch(flex.XSpans.First().Length))
                             .Set("BendAngle", angle.ToS(3));
                            var ind = ops.IndexOf(bend.SeqNo);
                            D.Set("BendRadius", ToInch(flex.Radius))
                             .Set("BendSeq", ind != -1 ? ind + 1 : 9999);
                            D.Set("BendAllow", ToInch(flex.FlatLength))
                             .Set("StartDimOffset", 0)
                             .Set("EndDimOffset", 0);
                            D.Set("StartFlangeID", i + 1)
                             .Set("EndFlangeID", over.Plane2 + 1);
                            D.Set("Rotate180", bend.IsFlipped ? 1 : 0)
                             .Set("BendCenter", ToInch(bend.MappingPt.X + bend.XFullSpan.Mid + mMC.NCXCenter));
                            D.Set("UpperToolID", 0)
                             .Set("LowerToolID", 0);
                            D.Set("DesiredBendSeq", 9999)
                             .Set("FingerSelect", 1)
                             .Set("FingerGagePoint", 1);
                            D.Set("IntBend", over.Contour1 > 0 ? 1 : 0)
                             .Set("FingerGagePointRight", 1);
                            if (bend.IsHem || bend.IsHemPrebend)
                            	D.Set("SpecialBend", 1);
                            // A bend not found in the program's ops gets SpecialBend 6 when its
                            // SeqNo is at or above the highest listed one, and 5 otherwise.
                            if(ind == -1)
                                 //bendSeq is a required param. The editor doesn't like to be given an invalid bendSeq
                                 D.Set("SpecialBend", bend.SeqNo >= ops.Max() ? 6 : 5);
                            // The bend point is the midpoint of the edge in this flange's own
                            // contour, written as a Segment3D before and after the quaternion.
                            var seg = plist[over.Contour1][over.Edge1];
                            var point = seg.A.Midpoint(seg.B);
                            // BendPt
                            using (new XBlock(D, "Segment3D"))
                                D.Set("XVal", ToInch(point.X))
                                 .Set("YVal", ToInch(point.Y))
                                 .Set("ZVal", 0);
                            // Quat
                            using (new XBlock(D, "Quaternion"))
                            {
                                // Half of 1.5π minus the edge angle goes into SVal as its sine and
                                // into ZVal as its cosine, rounded to three places, e.g. angle 0
                                // gives 0.707 and -0.707.
                                var half = (-seg.A.AngleTo(seg.B) + 1.5 * Math.PI) / 2;
                                D.Set("Version", 1)
                                   .Set("SVal", Math.Round(Math.Sin(half), 3));
                                using (new XBlock(D, "Segment3D"))
                                    D.Set("XVal", 0)
                                       .Set("YVal", 0)
                                       .Set("ZVal", Math.Round(Math.Cos(half), 3));
                            }
                            using (new XBlock(D, "Segment3D"))
                                D.Set("XVal", ToInch(point.X))
                                 .Set("YVal", ToInch(point.Y))
                                 .Set("ZVal", 0);
                        }
                    }
                }
            	using (new XBlock(D, "TopList"))
                    foreach(var p in plist)
                    {
                        // Empty contours are left out of TopList.
                        if(p.Count == 0)
                            continue;
                        // Roll works on the clone pc, not on p, with the parent overlap's Edge2 as
                        // the start; when the plane has no parent overlap the clone keeps its
                        // order.
                        var pc = p.Clone();
                        var plist_over = unfolder.Overlaps.FirstOrDefault(a => a.Plane2 == i);
                        if(plist_over is not null)
                            pc.Roll(plist_over.Edge2);
                        using (new XBlock(D, "Feature3D"))
                        {
                            D.Set("Version", 6)
                             .Set("SegCount", pc.Count)
                             .Set("OrgSegListCount", 0);
                            using (new XBlock(D, "SegmentList"))
                                foreach (var seg in pc.Segs)
                                    using (new XBlock(D, "Segment3D"))
                                    {
                                        // Each segment is written by its end point B, at half the
                                        // material thickness in Z.
                                        D.Set("XVal", ToInch(seg.B.X))
                                         .Set("YVal", ToInch(seg.B.Y))
                                         .Set("ZVal", ToInch(mInfo.Thickness/2));
                                        // Arcs add their centre and direction, WType 1 for
                                        // clockwise and 2 for counter-clockwise; ZCent is written
                                        // for every segment, straight ones included.
                                        if(seg.IsCurved)
                                            D.Set("XCent", ToInch(seg.Center.X))
                                             .Set("YCent", ToInch(seg.Center.Y))
                                             .Set("WType", !seg.IsCCW ? 1 : 2);
                                        D.Set("ZCent", ToInch(mInfo.Thickness/2));
                                    }
                        }
                    }
            }
        }
    }

    /// <summary>
    /// Millimetres to inches at three decimals, e.g. 100 → 3.937.
    /// </summary>
    private static Double ToInch(Double f) => (f / 25.4).Round(3);
    /// <summary>
    /// Writes one child element named key that carries a single attribute.
    /// </summary>
    private void Attr(String key, String attr, Object value) => D.Push(key).Set(attr, value).Pop();
    /// <summary>
    /// Copies the machine's Extra setting with the same name as the attribute.
    /// </summary>
    private void CopyAttr(String a) => D.Set(a, mMC.Extra.SafeGet(a));
}
