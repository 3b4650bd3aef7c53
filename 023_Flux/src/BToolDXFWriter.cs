/*
 * Writes one tool's outline, its catalog pieces and its settings into a single DXF drawing built
 * by a DwgBuilder, then saves it in millimetres. Export runs the two passes in a fixed order.
 * OutputShapes lays the geometry out left to right from the origin. OutputSettings then writes
 * KEY=VALUE text lines stacked downward below it. Radius and angle values are left out when the
 * shape recognition helpers already recover them from the outline into a shared dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux {
    public class BToolDXFWriter {
        private readonly BTool    mTool;
        private readonly DwgBuilder mDB;
        public BToolDXFWriter(BTool tool) {
            mTool = tool;
            mDB   = new DwgBuilder();
        }
        /// <summary>
        /// Shapes must be added first, because OutputShapes places the catalog pieces from the
        /// drawing bound built up so far.
        /// </summary>
        public void Export(string filename) {
            OutputShapes();
            OutputSettings();
            DXFWriter.Save(mDB.Dwg, filename, EUnit.MM);
        }
        void OutputShapes() {
            BTool tool= mTool;
            // The whole outline is shifted so that its bounding box starts at (0,0).
            Bound2 b= new Bound2(tool.Shape);
            foreach (Pline pl in tool.Shape)
                mDB.Add(pl.Clone().Move(-b.XMin, -b.YMin));
            // Marks where the tool's own origin lands after the shift. For example, a bound with
            // XMin=-20 and YMin=0 puts this point at (20,0).
            mDB.Add(Geo.P2(-b.XMin, -b.YMin));
            // The first piece starts 10 units right of everything drawn so far, and each later
            // piece starts 10 units past the previous one's width.
            double x_= mDB.Dwg.Bound.XMax + 10;
            var catalog= tool.GetCatalogPieces(tool.Owner.Inventory);
            foreach (var cp in catalog.Where(cp => NeedShapeOutput(cp))) {
                b= new Bound2(cp.Shapes);
                foreach (Pline pl in cp.Shapes)
                    mDB.Add( pl.Clone().Move(-b.XMin+ x_, -b.YMin));
                // A quantity label is drawn only for repeated pieces, centred on the piece's box.
                // A piece with Qty 3 and a 40x20 box starting at x_ gets "3x" at (x_+20, 10).
                if (cp.Qty > 1)
                    mDB.AddText(Geo.P2(x_+ b.Width/ 2, b.Height/ 2), $"{cp.Qty}x", 2.5, Color32.Black, ETextAlign.MiddleCenter);
                x_+= b.Width+ 10;
            }
        }
        /// <summary>
        /// Pieces with no shapes, and gauging and grooved pieces, are excluded both from the
        /// drawing and from the PIECES line.
        /// </summary>
        bool NeedShapeOutput(BTool.CatalogPiece cp) {
            return cp.Shapes != null
                && cp.Kind != BTool.EPiece.Gauging
                && cp.Kind != BTool.EPiece.Grooved
                ;
        }
        void OutputSettings() {
            BTool tool= mTool;
            double y_= -10;
            // Stays null until just before the first param call. That call is reached only after
            // the dictionary is created below.
            Dictionary<string,string> dict= null;
            // Each call writes at the current y_ and then moves 10 units down, so the first line
            // sits at y=-10, the second at y=-20, and so on.
            void text(string text) {
                mDB.AddText(Geo.P2(0, y_), text, 5, Color32.Black, ETextAlign.BottomLeft);
                y_-= 10;
            };
            void param(string key, double value) {
                // some parameters are saved in shape recognition swithout parameter
                // dont output this parameter value in this case, cause we could capture a wrong (or even negative) value
                if (dict.ContainsKey(key))
                    return;
                text(key+ "=" + value.ToS(3));
            };
            text("NAME="+ tool.Name);
            text($"TONNAGE={tool.MaxLoad}");
            if (tool.Height == 0)
                text($"ISUPPERTOOL={(tool.IsUpper ? 1 : 0)}");
            // Adapters write both UPPER and LOWER; other tools write only the valency of their own
            // side.
            if (tool.IsUpper || tool is BAdapter)
                text($"UPPER={tool.TopValency}");
            if (!tool.IsUpper || tool is BAdapter)
                text($"LOWER={tool.BottomValency}");
            // pieces, if any
            var pieces= tool.GetCatalogPieces(tool.Owner.Inventory)
                 .Where(cp => NeedShapeOutput(cp)).ToList();
            if (pieces.Count != 0)
                text("PIECES="+ pieces.ToCSV());
            // simple funct
            dict= new Dictionary<string,string>();
            if (tool.SplFlavor != BTool.ESplFlavor.None) {
                text($"FLAVOR={tool.SplFlavor}");
                if (!tool.SplParams.IsBlank())
                    text("PARAMS=" + tool.SplParams.ToCSV());
                dict.Add("FLAVOR", tool.SplFlavor.ToString());
            }
            if (tool is BAdapter adapter) {
                text($"HEIGHT={tool.Height}");
                if (!adapter.YShift.IsZero())
                    text($"YSHIFT={adapter.YShift}");
            }
            if (tool.IsWingDie || tool.SplFlavor== BTool.ESplFlavor.RShaft || tool.Group== "VLM")
                // these tool don't show their default holder
                // hence a height parameter is used
                text($"HEIGHT={tool.Height}");
            if (tool is BDie die) {
                if (die.BottomValency== EBValency.Custom)
                    text("CUSTOMHOLDER="+ die.CustomHolder);
                if (die.VWidthType != BDie.EVWidthType.Base)
                    text("VWIDTHTYPE="+ (die.VWidthType==BDie.EVWidthType.Sharp ? "Sharp" : "Tangent"));
                // Fills dict with the values recognised from the first outline. Any key found
                // there suppresses the matching param line below.
                BToolDXFReader.RecognizeDie(tool.Shape[0], dict);
                // With a nonzero YShift, RADIUS and ANGLE are removed from dict, so their stored
                // values are always written.
                if (!die.YShift.IsZero()) {
                    dict.Remove("RADIUS");
                    dict.Remove("ANGLE");
                }
                if (die.IsZBendDie || die.IsWingDie)
                    // shape recognition for wing and zbend is unreliable
                    // invalidate to show shape parameters
                    dict.Clear();
                param("RADIUS", die.Radius);
                param("ANGLE", die.Angle);
                text($"VWIDTH={die.VWidth}");
                if (!die.HemBlockMountPos.IsZero())
                    text($"HEMBLOCKPOS={die.HemBlockMountPos}");
                if (!die.YShift.IsZero())
                    text($"YSHIFT={die.YShift}");
            }
            if (tool is BPunch punch) {
                // Works like the die branch. For the RShaft flavor, clearing dict forces RADIUS
                // and ANGLE to be written.
                BToolDXFReader.RecognizePunch(tool.Shape[0], dict);
                if (punch.SplFlavor== BTool.ESplFlavor.RShaft)
                    dict.Clear();
                param("RADIUS", punch.Radius);
                param("ANGLE", punch.Angle);
                if (!punch.YShift.IsZero())
                    text($"YSHIFT={punch.YShift}");
            }
            if (!tool.AltToolGroup.IsBlank())
                text("ALTTOOLGROUP="+ tool.AltToolGroup);
            if (!tool.ToolGroup.IsBlank())
                text("TOOLGROUP="+ tool.ToolGroup);
            // WZGTYP is written for every value except 38 and 39.
            if (tool.WZGTyp!= 38
                && tool.WZGTyp!= 39)
                text($"WZGTYP={tool.WZGTyp}");
            if (tool.Name!= tool.ShortName)
                text("SHORTNAME="+ tool.ShortName);
            // INSTALLHEIGHT is written only when it is nonzero and differs from Height.
            if (!tool.InstallHeight.IsZero() && !tool.InstallHeight.EQ(tool.Height))
                text($"INSTALLHEIGHT={tool.InstallHeight}");
            text($"CANFLIP={(tool.CanFlip ? 1 : 0)}");
            text("GROUP="+ tool.Group);
            if (tool.FlipTogether)
                text("FLIPTOGETHER=1");
            if (tool.IsCoining)
                text("COINING=1");
        }
    }
}
