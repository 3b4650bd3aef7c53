/*
 * Builds DLD-style XML for a single punch or die on top of an XDoc cursor. In that cursor, Push
 * opens a child node, Pop returns to its parent, and AddNode writes a leaf with unit and value
 * attributes. Static helpers turn points, lines and outlines into space-separated text values.
 * ToolDLDExporter.Save resets the document and writes header nodes. It then writes a
 * ToolDefinitionPart, where feature nodes get ids from a shared counter and feature groups
 * reference those ids. Segment nodes from the catalog pieces come last, and the result is saved
 * under GetFileName. Save returns false without writing a file when the tool cannot be written,
 * its valency is out of range, or the required geometry is missing.
 */
using System;
using System.Xml.Linq;
using Flux.Hex;
using System.Linq;

namespace Flux {
    public class DLDExporter {
        protected XDoc Doc;
        public DLDExporter() {
            Doc= XDoc.Make();
        }
        public void Pop() {
            Doc.Pop();
        }
        public void Push(string name) {
            Doc.Push(name);
        }
        public XElement Root => Doc.Root;
        public enum EUnit {
            Text,
            NaturalNumber,
            Outline,
            Outlines,
            Line,
            Lines,
            Enumeration,
            KiloNewtonPerMm,
            MilliMeter,
            Position,
            Degrees,
            Boolean
        }
        /// <summary>
        /// Sets the unit and value attributes on the node currently open, without moving the
        /// cursor. AddNode instead opens a child, fills it, and returns to the parent.
        /// </summary>
        public void Set(EUnit unit, object value) {
            Doc.Set("unit", unit.ToString())
               .Set("value", value);
        }
        public void AddNode(string name, EUnit unit, object value) {
            Doc.Push(name)
               .Set("unit", unit.ToString())
               .Set("value", value)
               .Pop();
        }
        /// <summary>
        /// The text starts with the polyline count, followed by "Line x1 y1 x2 y2 false" for each
        /// polyline, taken from its P1 and P2.
        /// </summary>
        public static string GetLines(Pline[] plines, int cDigits= 6) {
            var sb= new System.Text.StringBuilder();
            sb.Append($"{plines.Length} ");
            plines.ForEach(p => {
                sb.Append($"Line {GetLine(p.P1, p.P2, cDigits)} ");
            });
            return sb.ToString();
        }
        public static string GetLine(Point2 p1, Point2 p2, int cDigits= 6) {
            return GetPoint(p1, cDigits) + " " + GetPoint(p2, cDigits) + " false";
        }
        public static string GetOutlines(Pline[] p, int cDigits= 6) {
            var sb= new System.Text.StringBuilder();
            sb.Append($"{p.Length} ");
            p.ForEach(a => {
                sb.Append($"Outline {GetOutline(a, cDigits)}");
            });
            return sb.ToString();
        }
        /// <summary>
        /// An ordinary outline is written as its segment count, then each segment's start, end and
        /// curved flag. Arcs add a direction flag, "false" for counter-clockwise, and the arc
        /// centre. A circle is written as two half arcs: with centre (0,0) and A=(5,0), the
        /// opposite point is (-5,0), giving A to (-5,0) and back, both curved and
        /// counter-clockwise.
        /// </summary>
        public static string GetOutline(Pline p, int cDigits= 6) {
            var sb= new System.Text.StringBuilder();
            if (p.IsCircle) {
                sb.Append("2 ");
                var seg= p.Segs.First();
                var a= seg.Center.RadialMove(seg.Radius, seg.Center.AngleTo(seg.A)+ Math.PI);
                sb.Append($"{GetPoint(seg.A, cDigits)} {GetPoint(a, cDigits)} true false {GetPoint(seg.Center, cDigits)} ");
                sb.Append($"{GetPoint(a, cDigits)} {GetPoint(seg.A, cDigits)} true false {GetPoint(seg.Center, cDigits)} ");
            } else {
                sb.Append($"{p.Count} ");
                p.Segs.ForEach(seg => {
                    sb.Append($"{GetPoint(seg.A, cDigits)} {GetPoint(seg.B, cDigits)} {(seg.IsCurved ? "true" : "false")} ");
                    if (seg.IsCurved)
                        sb.Append($"{(seg.IsCCW ? "false" : "true")} {GetPoint(seg.Center, cDigits)} ");
                });
            }
            return sb.ToString();
        }
        public static string GetPoint(Point2 pt, int cDigits= 6) {
            return pt.X.ToS(cDigits)+ " " + pt.Y.ToS(cDigits);
        }
    }
    public class ToolDLDExporter : DLDExporter {
        /// <summary>
        /// Read only through FeatureId, which returns the current value and then increments it, so
        /// the ids within one Save run 0, 1, 2 and so on.
        /// </summary>
        int mFeatureId;
        string mVersion;
        public ToolDLDExporter(string ver= "1.3") {
            mVersion= ver;
        }
        /// <summary>
        /// Adapters are rejected, as is any special flavor other than HemPunch.
        /// </summary>
        public static bool CanWrite(BTool tool) {
            if (tool is BAdapter)
                return false;
            if (tool.SplFlavor!= BTool.ESplFlavor.None && tool.SplFlavor!= BTool.ESplFlavor.HemPunch)
                return false;
            return true;
        }
        public bool Save(BTool tool, string dir) {
            if (!CanWrite(tool))
                return false;
            // A fresh document and id counter for every call, so one exporter can save several
            // tools one after another.
            Doc= XDoc.Make();
            mFeatureId= 0;
            var isPunch= tool is BPunch;
            var xslns= "http://www.w3.org/1999/xsl/transform";
            var dlns= "http://www.syrerel.com/syrerel";
            Doc.Push(xslns, "stylesheet") // couldn't output xmlns without xsl namespace
               .Set("version", "1.0")
               .SetNamespace("xsl", xslns)
               .SetNamespace("syrerel", dlns);
            Doc.Push(dlns, "data");
            Push("ToolDefinition");
            AddNode("Version",        EUnit.Text, "1.3");
            var name= tool.Name.SanitizeFilename();
            AddNode("ToolName",       EUnit.Text, name);
            AddNode("ToolDescription",EUnit.Text, "");
            AddNode("ToolType",       EUnit.Enumeration, isPunch ? "Punch" : "Die");
            AddNode("ToolTemplate",   EUnit.Text, GetTemplate(tool));
            // The load is divided by 1000 for the kN-per-mm unit, so a MaxLoad of 800000 becomes
            // 800.
            AddNode("ToolResistance", EUnit.KiloNewtonPerMm, tool.MaxLoad/ 1000f);
            AddNode("ToolHeight",     EUnit.MilliMeter, tool.Height);
            // The first shape's outline text is reused for both the header cross-section and the
            // part's cross-section.
            var outline= GetOutline(tool.Shape[0], 6);
            AddNode("ToolCrossSection", EUnit.Outline, outline);
            // The support type is Shoulder when any part of the outline rises above y=1e-06, and
            // Head otherwise.
            AddNode("ToolSupportType", EUnit.Enumeration,
                tool.Shape[0].Bound.YMax > 1e-06 ? "Shoulder" : "Head");
            OutAdditionalHeader(tool);
            Push("ToolDefinitionPart");
            AddNode("ToolPartID", EUnit.NaturalNumber, 0);
            AddNode("ToolCrossSection", EUnit.Outline, outline);
            // On failure the method returns at once, leaving the part node open, and no file is
            // saved.
            if (!OutToolDefinition(tool))
                return false;
            Pop();
            // Segments are written after the part node is popped, so they sit beside it under
            // ToolDefinition.
            OutSegments(tool);
            var f= System.IO.Path.Combine(dir, GetFileName(tool));
            Root.Save(f);
            return true;
        }
        public static string GetFileName(BTool tool) {
            var pre= tool is BPunch ? "pun" : "die";
            return pre + "." + tool.Name.SanitizeFilename() + ".dld";
        }
        /// <summary>
        /// Returns true when the valency is within the enum range from the first to the last
        /// listed valency, so this relies on the declaration order of EBValency.
        /// </summary>
        bool CheckValency(BTool tool) {
            var valencies= System.Enum.GetValues(typeof(EBValency)) as EBValency[];
            bool punch= tool is BPunch;

            // valencies with syrerel equivalent
            int minIx, maxIx;
            if (punch) {
                minIx= valencies.IndexOf(EBValency.H308K);
                maxIx= valencies.IndexOf(EBValency.HTechnoStampValdanoINBU);
            } else {
                minIx= valencies.IndexOf(EBValency.SFEV);
                maxIx= valencies.IndexOf(EBValency.STechnoStampValdanoINZL);
            }
            // Take uses maxIx-minIx+1, so both end valencies are kept. For example, indices 3 and
            // 7 keep the five values 3 to 7.
            valencies= valencies.Skip(minIx).Take(maxIx- minIx+ 1).ToArray();
            return valencies.Contains(punch ? tool.TopValency : tool.BottomValency);
        }
        string GetTemplate(BTool tool) {
            if (tool is BPunch) {
                if (tool.IsHemPunch)
                    return "StandardPlusHemPunchTemplate";
                return "StandardPunchTemplate";
            } else if (tool is BDie)
                return "VDieTemplate";
            return "";
        }
        void OutAdditionalHeader(BTool tool) {
            if (tool is BPunch punch) {
                // The right ear piece is used as the heel. Its outline is used only when it has a
                // shape containing arcs.
                var heel= punch.CatalogSet.FirstOrDefault(c => c.Kind== BTool.EPiece.RightEar);
                if (heel.Shapes != null && heel.Shapes[0].HasCurves) {
                    // part of heel that does not move during forward
                    var pl= heel.Shapes[0];
                    // The point nearest the outline's bottom-right corner, raised by 1e-06, picks
                    // the back segment. That segment's start gives the heel's base height.
                    var backPoint= pl.GetClosestPoint(Geo.P2(pl.Bound.XMax, pl.Bound.YMin+ 1e-06));
                    var ix= pl.GetClosestSeg(backPoint);
                    var baseHeelPoint= pl[ix].A;
                    // Steps through the outline in a direction set by its winding. Adding Count
                    // before the modulo keeps the index valid when stepping back from 0: with
                    // ix=0, sign=-1 and Count=8, the next index is 7.
                    int sign= pl.Winding== EWinding.CounterClockWise ? 1 : -1;
                    var line= new Pline() { IsClosed= true };
                    // Collects straight segments up to the first arc, which is also included. It
                    // then closes the shape through the arc's end and a point below it at the base
                    // height.
                    while (!pl[ix].IsCurved) {
                        line.Add(pl[ix]);
                        ix= (ix+ sign+ pl.Count) % pl.Count;
                    }
                    line.Add(pl[ix]);
                    line.Add(pl[ix].B);
                    var end= Geo.P2(pl[ix].B.X, baseHeelPoint.Y);
                    line.Add(end);
                    // Shifted so that the closing point becomes the origin of the written outline.
                    line.Move(-end.X, -end.Y);
                    AddNode("HeelDimensions", EUnit.Outline, GetOutline(line));
                }
                if (punch.SplFlavor== BTool.ESplFlavor.HemPunch)
                    AddNode("HemmingLoadOpening", EUnit.MilliMeter, tool.SplParams[2]);
            } else if (tool is BDie die) {
                AddNode("DieMute", EUnit.MilliMeter, 5);

                // die safety, same value in both XSafe and XSafeTurned
                // the value used in simulation is offset+ safety
                double safety= die.SafetyHalfWidth;
                AddNode("XSafe", EUnit.MilliMeter, safety);
                AddNode("XSafeTurned", EUnit.MilliMeter, safety);

                // The offset is the largest |X| among segment start points above half the die
                // height. With safety 20 and offset 8, XSafeOffset is 12.
                double offset= die.Shape
                    .SelectMany(pline => pline.Segs)
                    .Select(seg => seg.A)
                    .Where(pt => pt.Y > die.Height/ 2)
                    .MaxOrDefault(pt => Math.Abs(pt.X));

                AddNode("XSafeOffset", EUnit.MilliMeter, safety- offset);
            }
        }
        bool OutToolDefinition(BTool tool) {
            // The valency is checked before any feature node is written.
            if (!CheckValency(tool))
                return false;
            if (tool is BPunch punch)
                return OutPunchDefinition(punch);
            return OutDieDefinition(tool as BDie);
        }
        bool OutPunchDefinition(BPunch punch) {
            int id;
            // The radius feature is written first, so its id exists when the feature group
            // references it.
            if (!ctadef(out id))
                return false;
            Push("PunchAirBendToolFeatureGroup");
            // The group is positioned at the outline point nearest (0,-Height).
            var position= punch.Shape[0].GetClosestPoint(Geo.P2(0, -punch.Height));
            AddNode("ToolFeatureGroupPosition", EUnit.Position,
                GetPoint(position)+ " 0 0 0 1 180");
            AddNode("ToolFeatureReference", EUnit.NaturalNumber, id);
            AddNode("ToolAngle", EUnit.Degrees, punch.Angle);
            AddNode("ToolResistance", EUnit.KiloNewtonPerMm, punch.MaxLoad/ 1000f);
            Pop();
            if (punch.SplFlavor== BTool.ESplFlavor.HemPunch) {
                if (!ctbdef(out id, out position))
                    return false;
                Push("UpperHemToolFeatureGroup");
                AddNode("ToolFeatureGroupPosition", EUnit.Position,
                    GetPoint(position)+ " 0 0 0 1 180");
                AddNode("ToolFeatureReference", EUnit.NaturalNumber, id);
                AddNode("ToolResistance", EUnit.KiloNewtonPerMm, punch.MaxLoad/ 1000f);
                Pop();
            }
            return true;
            // Uses the centre of the segment nearest (0,-Height) as the radius feature position.
            // It fails when that segment has no centre, and the id is taken only after that check
            // passes.
            bool ctadef(out int id) {
                id= -1;
                Push("RadiusToolFeature");
                AddNode("ToolRadius", EUnit.MilliMeter, punch.Radius);
                var pl= punch.Shape[0];
                var ix= pl.GetClosestSeg(Geo.P2(0, -punch.Height));
                var pt= pl[ix].Center;
                if (pt.IsNil)
                    return false;
                AddNode("ToolFeaturePosition", EUnit.Position, GetPoint(pt)+ " 0 0 0 1 180");
                AddNode("ToolFeatureID", EUnit.NaturalNumber, id= FeatureId);
                Pop();
                return true;
            }
            // The hem length is SplParams[1]-SplParams[0]. Among horizontal segments (slope 0 or
            // π), the one whose length is closest to it is chosen. For params 10 and 25, the
            // length is 15, so segments of 14 and 30 pick the 14. The position is that segment's B
            // for counter-clockwise outlines and its A otherwise.
            bool ctbdef(out int id, out Point2 position) {
                id= -1;
                Push("HemToolFeature");
                var heeltrav= punch.SplParams[1]- punch.SplParams[0];
                AddNode("HemLength", EUnit.MilliMeter, heeltrav);
                var pl= punch.Shape[0];
                var seg= pl.Segs.Where(s => s.Slope.EQ(0) || s.Slope.EQ(Geo.Pi))
                    .MinBy(s => Math.Abs(s.Length- heeltrav));
                position= pl.Winding== EWinding.CounterClockWise ? seg.B : seg.A;
                AddNode("ToolFeaturePosition", EUnit.Position, GetPoint(position)+ " 0 0 0 1 180");
                AddNode("ToolFeatureID", EUnit.NaturalNumber, id= FeatureId);
                Pop();
                return true;
            }
        }
        bool OutDieDefinition(BDie die) {
            // The two slots receive the front and back feature ids inside OutRadiusFeatures,
            // before the group that references them is written.
            var ids= new[] { -1, -1 };
            if (!OutRadiusFeatures())
                return false;
            Push("DieAirBendToolFeatureGroup");
            AddNode("ToolFeatureGroupPosition", EUnit.Position, $"0 {die.Height} 0 0 0 1 0");
            AddNode("VOpening", EUnit.MilliMeter, die.VWidth);
            AddNode("FrontRadiusToolFeatureReference", EUnit.NaturalNumber, ids[0]);
            AddNode("BackRadiusToolFeatureReference", EUnit.NaturalNumber, ids[1]);
            AddNode("ToolAngle", EUnit.Degrees, die.Angle);
            AddNode("ToolResistance", EUnit.KiloNewtonPerMm, die.MaxLoad/ 1000f);
            Pop();
            return true;
            // Arc centres with the die radius are sorted by X, and only the highest ones are kept
            // as front and back; at least two are required, otherwise the export is aborted.
            bool OutRadiusFeatures() {
                // gemini cases may have 2 dies with a vwidth
                // the den file should contain 2 characteristic features
                var ptarr= die.Shape[0].Segs
                    .Where(s => s.Radius.EQ(die.Radius))
                    .Select(s => s.Center).OrderBy(c => c.X).ToArray();
                if (ptarr.IsBlank())
                    return false;
                // For example, centres (-5,10), (5,10) and (0,2) give maxH=10 and keep the first
                // two. These are already sorted by X, so front is (-5,10) and back is (5,10). The
                // Y comparison uses a 0.001 tolerance.
                var maxH= ptarr.Max(c => c.Y);
                ptarr= ptarr.Where(c => c.Y.EQ(maxH, 0.001)).ToArray();
                if (ptarr.Length < 2)
                    return false;
                Push("RadiusToolFeature");
                // The die radius is written as text with 3 digits, while the punch radius is
                // written as the raw number.
                AddNode("ToolRadius", EUnit.MilliMeter, die.Radius.ToS(3));
                AddNode("ToolFeaturePosition", EUnit.Position, GetPoint(ptarr[0])+ " 0 0 0 1 0");
                AddNode("ToolFeatureID", EUnit.NaturalNumber, ids[0]= FeatureId);
                Pop();
                Push("RadiusToolFeature");
                AddNode("ToolRadius", EUnit.MilliMeter, die.Radius.ToS(3));
                AddNode("ToolFeaturePosition", EUnit.Position, GetPoint(ptarr[1])+ " 0 0 0 1 0");
                AddNode("ToolFeatureID", EUnit.NaturalNumber, ids[1]= FeatureId);
                Pop();
                return true;
            }
        }
        /// <summary>
        /// Writes one Segment node for every catalog piece, with no filtering. The heel flags
        /// follow the piece kind, and Length and Qty are copied as they are.
        /// </summary>
        void OutSegments(BTool tool) {
            var cp= tool.GetCatalogPieces(tool.Owner.Inventory);
            if (cp.Length != 0) {
                Doc.Push("Segments");
                foreach (var p in cp) {
                    Push("Segment");
                    AddNode("HasLeftHeel",    EUnit.Boolean, p.Kind== BTool.EPiece.LeftEar);
                    AddNode("HasRightHeel",   EUnit.Boolean, p.Kind== BTool.EPiece.RightEar);
                    AddNode("SegmentLength",  EUnit.MilliMeter, p.Length);
                    AddNode("NrOfSegments",   EUnit.NaturalNumber, p.Qty);
                    Pop();
                }
                Pop();
            }
        }
        /// <summary>
        /// Returns the current value and then increments it, so each read hands out a new id.
        /// </summary>
        int FeatureId => mFeatureId++;
    }
}
