/*
 * Writes a Drawing2 to a DXF text file. The static Save converts the drawing when needed, opens a
 * writer and calls the instance Save, which writes the HEADER, TABLES, BLOCKS and ENTITIES
 * sections in that fixed order and then EOF. Nearly all output goes through Out, which takes group
 * code/value pairs joined by '|', scales values marked '~' by Scale and writes each as its own
 * line. The constructor reads option flags once, and the table pass sets the BEND/MBEND layers;
 * the per-entity Save overloads, chosen by entity type, use both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
    using static Math;

    public sealed class DXFWriter : IDisposable
    {
        /// <summary>
        /// Chosen or created while writing the layer table, and only when the top-level entities
        /// contain a bendline. Bendlines that are written while this is still null fall back to
        /// their own layer.
        /// </summary>
        private Layer2 mBend;
        private Layer2 mMBend;
        private readonly EUnit mUnit;
        /// <summary>
        /// Placed before every group code line. It is cleared in compact mode, so codes are written
        /// without indentation.
        /// </summary>
        private readonly string mTab = "\t";
        private StreamWriter mStm;
        private readonly bool mCompact;
        private readonly bool mOutEntColor;
        private readonly bool mOutBendinfo;
        private readonly bool mInteriorAngle;
        private readonly bool mOutBlackToGray;
        private readonly bool mOutNoPolyline;
        private readonly string mMatlName;

        /// <summary>
        /// Opens the output file at once, so the stream exists before any Out call. A null keys
        /// dictionary is replaced by an empty one, so every Get call below runs against a valid
        /// collection.
        /// </summary>
        private DXFWriter(string filename, Dictionary<string, object> keys, EUnit unit)
        {
            mUnit = unit;
            mStm = new StreamWriter(filename);
            if (keys == null)
                keys = [];
            mOutBendinfo      = keys.Get<bool>("OutBendInfo");
            mOutBlackToGray   = keys.Get<bool>("OutBlackToGray");
            mOutNoPolyline    = keys.Get<bool>("OutNoPolyline");
            mInteriorAngle    = keys.Get<bool>("DXFInteriorAngle");
            mMatlName         = keys.Get<string>("MatlName");
            mCompact          = keys.Get<bool>("Compact");
            mOutEntColor      = keys.Get<bool>("OutEntColor");
            if (mCompact)
                mTab = "";
        }

        /// <summary>
        /// A null drawing writes nothing and creates no file. The using block disposes the writer,
        /// and so flushes and closes the file, even if writing throws partway.
        /// </summary>
        public static void Save(Drawing2 dwg, string file, EUnit unit, Dictionary<string, object> keys = null)
        {
            if (dwg == null)
                return;
            dwg.DoQuickMarkInOut(false);
            if (dwg.Owner != null && dwg.Owner.Settings.IO.OutStarmatikDXF)
                dwg = StarmatikDXF.Convert(dwg);
            using (var dxfw = new DXFWriter(file, keys, unit))
                dxfw.Save(dwg);
        }

        /// <summary>
        /// Setting the stream to null makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (mStm != null)
            {
                mStm.Dispose();
                mStm = null;
            }
        }

        /// <summary>
        /// Mutates the drawing before writing. It refreshes the bend annotations and, in compact
        /// mode, permanently removes from dwg.Layers every layer that no entity references.
        /// </summary>
        private void Save(Drawing2 dwg)
        {
            dwg.UpdateBendAnnotations();

            // Remove unused layers from compact DXF
            if (mCompact)
            {
                var layers = new HashSet<Layer2>();
                foreach (var ent in dwg.Entities)
                    layers.Add(ent.Layer);
                dwg.Layers.RemoveIf(a => !layers.Contains(a));
            }

            // Get the drawing extents and round off to 3-decimals
            var size = dwg.FullBound;
            // Extents are rounded to 3 decimals before Out scales them. In inch mode, a 254.0
            // extent becomes 10.0.
            Bound2 extents = size.Round(3);

            // Output header on extents
            Out("0|SECTION|2|HEADER");
            if (!mCompact)
            {
                // The '~' prefix marks each extent as a length, so Out converts it with Scale, the
                // same as the entity coordinates.
                Out("9|$EXTMAX|10|~{0}|20|~{1}|9|$EXTMIN|10|~{2}|20|~{3}", extents.XMax, extents.YMax, extents.XMin, extents.YMin);
                Out("9|$LIMMAX|10|~{0}|20|~{1}|9|$LIMMIN|10|~{2}|20|~{3}", extents.XMax, extents.YMax, extents.XMin, extents.YMin);
                bool isInch = mUnit == EUnit.Inch;
                Out("9|$MEASUREMENT|70|{0}", isInch ? 0 : 1);
                Out("9|$INSUNITS|70|{0}", isInch ? 1 : 4);       // 1=inches, 2=feet, 4=millimeters, 5=centimeters, 6=meters
                Out("9|$DIMALTF|40|" + (isInch ? 25.4 : 0.03937007874015748).ToS(6));  // factor between inches and millimiters
            }

            // Output ending header and start the tables
            Out("0|ENDSEC|0|SECTION|2|TABLES");

            // Write out 'BEND' and 'MBEND' layers
            var allLayers = dwg.Layers.ToList();
            // The BEND and MBEND names are matched without regard to case against the copied list.
            // Missing layers are added only to allLayers, so they appear in the layer table while
            // the drawing's own layer collection stays unchanged.
            if (dwg.Entities.Any(a => a is E2Bendline))
            {
                mBend = allLayers.FirstOrDefault(a => a.Name.ToUpper() == "BEND");
                if (mBend == null)
                    allLayers.Add(mBend = new Layer2("Bend", Color32.DarkGreen, ELType.CntrBend));
                mMBend = allLayers.FirstOrDefault(a => a.Name.ToUpper() == "MBEND");
                if (mMBend == null)
                    allLayers.Add(mMBend = new Layer2("MBend", Color32.DarkGreen, ELType.CntrM));
            }

            // Write out linetypes (not in compact mode)
            if (!mCompact)
            {
                // The HashSet removes duplicate linetypes, so each LTYPE entry is written once,
                // and its count matches the 70 value written just below.
                var lineTypes = allLayers.Select(a => a.LineType).ToHashSet();
                Out("0|TABLE|2|LTYPE|70|{0}", lineTypes.Count);
                foreach (var lt in lineTypes)
                {
                    var dashes = Geo.DashPattern[lt];
                    Out("0|LTYPE|2|{0}|70|64|3|{0}|72|65|73|{1}|40|1.0", lt.ToString().ToUpper(), dashes.Length);
                    for (int n = 0; n < dashes.Length; n++)
                        Out("49|{0}", dashes[n] * (n % 2 == 0 ? 1 : -1));
                }
                Out("0|ENDTAB");
            }

            // Write out layers
            Out("0|TABLE|2|LAYER|70|{0}", allLayers.Count);
            // Layers are written after any BEND/MBEND additions. Each Save(Layer2) call also
            // rewrites the layer's name, which entity records written later then read.
            allLayers.ForEach(Save);
            Out("0|ENDTAB|0|ENDSEC|0|SECTION|2|BLOCKS");

            // Identify all the used blocks (recursive)
            var usedBlocks = new HashSet<string>();
            // Collects the names of blocks reachable from top-level inserts and dimensions,
            // including nested ones, so that only these blocks are written below.
            dwg.Entities.OfType<E2Insert>().ForEach(i => EnumerateBlocks(i, usedBlocks));
            dwg.Entities.OfType<E2Dimension>().ForEach(d => EnumerateBlocks(d, usedBlocks));

            // Write out Blocks
            if (dwg.Blocks != null)
                foreach (var blk in dwg.Blocks)
                {
                    // Skips unnamed blocks and blocks that no top-level insert or dimension
                    // reaches, directly or through nesting.
                    if (string.IsNullOrEmpty(blk.Name) || !usedBlocks.Contains(blk.Name))
                        continue;
                    Out("0|BLOCK|70|65|2|{0}|10|~{1}|20|~{2}", blk.Name, blk.Base.X, blk.Base.Y);
                    // After each block entity's own group codes, appends linetype BYBLOCK and
                    // color 0 codes.
                    blk.Entities.ForEach(e => { Save(e); Out("6|BYBLOCK|62|0"); });
                    Out("0|ENDBLK");
                }

            // Write out blocks for dimensions
            var dims = dwg.Entities.OfType<E2Dimension>().Where(d => d.DimType != E2Dimension.EKind.Default);
            foreach (var ed in dims)
            {
                Out("0|BLOCK|8|{0}|70|65|2|*D{1}|10|~{2}|20|~{3}", ed.Layer.Name, ed.UID, ed.Block.Base.X, ed.Block.Base.Y);
                ed.Block.Entities.ForEach(e => { Save(e); Out("6|BYBLOCK|62|0"); });
                Out("0|ENDBLK|8|" + ed.Layer.Name);
            }

            // Output start of entities
            Out("0|ENDSEC|0|SECTION|2|ENTITIES");

            // Write out all the entities
            dwg.Entities.ForEach(Save);

            // Output end
            Out("0|ENDSEC|0|EOF");
        }

        /// <summary>
        /// HashSet.Add returns false for a name already collected. Recursion therefore stops at a
        /// block seen before, which also ends a cycle of blocks that insert each other. Dimension
        /// blocks with an empty name are never collected.
        /// </summary>
        private static void EnumerateBlocks(Entity2 ent, HashSet<string> usedBlocks)
        {
            if (ent is E2Insert ei)
            {
                if (!usedBlocks.Add(ei.BlockName))
                    return;
                ei.Block.Entities.ForEach(e => EnumerateBlocks(e, usedBlocks));
            }
            else if (ent is E2Dimension ed)
            {
                if (string.IsNullOrEmpty(ed.Block.Name) || !usedBlocks.Add(ed.Block.Name))
                    return;
                ed.Block.Entities.ForEach(e => EnumerateBlocks(e, usedBlocks));
            }
        }

        /// <summary>
        /// Splits the formatted text on '|' into alternating code and value lines, which is why any
        /// '|' inside a value (see the layer renaming) would shift the pairing. Doubled braces in
        /// the format, as in DSTYLE, produce literal braces.
        /// </summary>
        private void Out(string fmt, params object[] args)
        {
            var lines = string.Format(fmt, args).Split('|');
            // Each group code needs a value, so an odd count means a malformed record, and the
            // method throws before writing any part of it.
            if ((lines.Length & 1) != 0)
                throw new ArgumentException("Odd number of lines passed to DXFWriter.Out");
            double scale = Scale;
            for (int i = 0; i < lines.Length; i++)
            {
                var s = lines[i];
                if (s.StartsWith("~"))
                    s = (s[1..].ToDouble() * scale).ToS(8);  // scale the numbers
                if (i % 2 == 0)
                    mStm.WriteLine(mTab + s);
                else
                    mStm.WriteLine(s);
            }
        }

        #pragma warning disable CS0436 // Type conflicts with imported type
        /// <summary>
        /// Black maps straight to index 250. Any other color is compared with all 256 palette
        /// entries from DXFReader by squared RGB distance, and ClosestIndex picks the index whose
        /// distance is nearest 0, which is the closest palette color.
        /// </summary>
        private static int ConvertToACADColor(Color32 color)
        {
            if (color == Color32.Black)
                return 250;

            int r = color.R, g = color.G, b = color.B;
            int cidx;

            cidx = Enumerable.Range(0, 256)
                .Select(a => DXFReader.ConvertACADColor(a, false, false))
                .Select(a => Geo.P3((double)a.R, (double)a.G, (double)a.B).DistToSq(Geo.P3((double)r, (double)g, (double)b)))
                .ToArray().ClosestIndex(0.0);

            return cidx;
        }
        #pragma warning restore CS0436 // Type conflicts with imported type

        /// <summary>
        /// Writes group 62 when the entity has its own color, or always when OutEntColor is set. In
        /// that case an entity without a color writes its layer's color. OutBlackToGray replaces
        /// index 0 with 8.
        /// </summary>
        private void OutColor62(Entity2 ent)
        {
            if (mOutEntColor == true || ent.Color != Color32.Nil)
            {
                var col = ent.Color == Color32.Nil ? ent.Layer.Color : ent.Color;
                int cidx = ConvertToACADColor(col);
                if (cidx == 0 && mOutBlackToGray)
                    cidx = 8;
                Out("62|{0}", cidx);
            }
        }

        /// <summary>
        /// Entity types that match no case below produce no output.
        /// </summary>
        private void Save(Entity2 ent)
        {
            switch (ent)
            {
                case E2Pline      ep: Save(ep); break;
                case E2Profile    et:
                {
                    // Automatically convert E2Profile entities into Pline entities
                    var new_plne = new E2Pline(et.Profile.Pline) { Layer = et.Layer };
                    Save(new_plne);
                    break;
                }
                case E2Point      pt: Save(pt); break;
                case E2Solid      so: Save(so); break;
                case E2Bendline   eb: Save(eb); break;
                case E2Text       et: Save(et); break;
                case E2Insert     ei: Save(ei); break;
                case E2Spline     es: Save(es); break;
                case E2Dimension  ed: Save(ed); break;
            }
        }

        /// <summary>
        /// Uses one of three encodings. A closed circle becomes CIRCLE. A single segment, or any
        /// pline when OutNoPolyline is set, becomes separate LINE/ARC records. Everything else
        /// becomes a POLYLINE with VERTEX records and bulge values.
        /// </summary>
        private void Save(E2Pline ep)
        {
            var pl = ep.Pline;
            string layer = ep.Layer.Name;

            // Output circle as CIRCLE
            if (ep.Pline.IsCircle)
            {
                Segment seg = pl[0];
                var center = seg.Center;
                double rad = seg.Radius;
                // In testing mode, values are rounded to 6 decimals before output, which gives
                // stable text to compare.
                if (BA.Testing)
                {
                    center = center.Round(6);
                    rad = rad.Round(6);
                }
                Out("0|CIRCLE|8|" + layer);
                OutColor62(ep);
                Out("10|~{0}|20|~{1}|40|~{2}", center.X, center.Y, rad);
                return;
            }
            // Output Pline as LINE/ARC or POLYLINE (so that thick lines work in editors)
            else if (pl.Count == 1 || mOutNoPolyline)
            {
                for (int i = 0; i < pl.Count; i++)
                {
                    var seg = pl[i];
                    if (seg.IsCurved)
                    {
                        var cen = seg.Center;
                        double sa = cen.AngleTo(seg.A).R2D().Round(6);
                        double ea = cen.AngleTo(seg.B).R2D().Round(6);
                        // A DXF ARC always runs counter-clockwise from start angle to end angle.
                        // Swapping the angles of a clockwise segment keeps the same arc: a
                        // clockwise arc from 90 to 0 degrees is written as 0 to 90.
                        if (!seg.IsCCW)
                            BA.Swap(ref sa, ref ea);
                        Out("0|ARC|8|" + layer);
                        OutColor62(ep);
                        Out("10|~{0}|20|~{1}|40|~{2}|50|{3}|51|{4}", cen.X, cen.Y, seg.Radius, sa, ea);
                    }
                    else
                    {
                        Out("0|LINE|8|" + layer);
                        OutColor62(ep);
                        Out("10|~{0}|20|~{1}|11|~{2}|21|~{3}|31|0", seg.A.X, seg.A.Y, seg.B.X, seg.B.Y);
                    }
                }
                return;
            }

            // Output Pline as POLYLINE entity ==================================
            Out("0|POLYLINE|8|{0}|66|1|10|0|20|0|70|{1}", layer, pl.IsClosed ? 1 : 0);
            OutColor62(ep);

            for (int i = 0; i < pl.Count; i++)
            {
                var seg = pl[i];
                var pt = seg.A;
                if (BA.Testing)
                    pt = pt.Round(6);
                Out("0|VERTEX|8|0|10|~{0}|20|~{1}", pt.X, pt.Y);
                if (seg.IsCurved)
                {
                    if (seg.IsCircle)
                    {
                        pt = seg.Midpoint;
                        double tmp = seg.IsCCW ? 1 : -1;
                        if (BA.Testing)
                        {
                            tmp = tmp.Round(6);
                            pt = pt.Round(6);
                        }
                        // A full-circle segment cannot be expressed with one bulge, so it is split
                        // at its midpoint into two half-circle vertices. Each carries bulge 1 when
                        // counter-clockwise and -1 when clockwise, since tan(180°/4) = 1.
                        Out("42|{0}|0|VERTEX|8|0|10|~{1}|20|~{2}|42|{0}", tmp, pt.X, pt.Y);
                    }
                    else
                    {
                        double ang1 = seg.Center.AngleTo(seg.A);
                        double ang2 = seg.Center.AngleTo(seg.B);
                        // Normalizes the sweep so it is positive for counter-clockwise segments
                        // and negative for clockwise ones. With A at 350° and B at 10°
                        // counter-clockwise, ang2 gains 2π, giving a +20° sweep.
                        if (seg.IsCCW) { while (ang2 < ang1) ang2 += (2 * Math.PI); } else { while (ang2 > ang1) ang2 -= (2 * Math.PI); }
                        // The DXF bulge is the tangent of a quarter of the included angle. The 20°
                        // sweep gives tan(5°) ≈ 0.0875, and a counter-clockwise quarter circle
                        // gives tan(22.5°) ≈ 0.414214.
                        double tan = Tan((ang2 - ang1) / 4.0);
                        Out("42|{0}", tan.Round(6));
                    }
                }
                // Output final point
                if (!pl.IsClosed && i == pl.Count - 1)
                {
                    // An open pline needs its end point as one extra vertex after the last
                    // segment.
                    pt = seg.B;
                    if (BA.Testing) pt = pt.Round(6);
                    Out("0|VERTEX|8|0|10|~{0}|20|~{1}", pt.X, pt.Y);
                }
            }
            Out("0|SEQEND|8|0");
        }

        /// <summary>
        /// Writes nothing unless OutBendInfo is set. Otherwise it writes the bend centerline from
        /// the first point to the last, followed by the bend parameters as annotation strings.
        /// </summary>
        private void Save(E2Bendline eb)
        {
            if (!mOutBendinfo)
                return;

            double scale = Scale;

            #pragma warning disable CS0436 // Type conflicts with imported type
            var p1 = eb.Pts[0];
            var p2 = eb.Pts.Final();

            // Write out bend centerline on 'BEND' layer
            if (eb.Angle < 0.0)
            {
                // A negative angle selects the MBEND layer and any other angle selects BEND. A
                // bendline written before the layers were set, for example inside a block, uses
                // its own layer.
                var layer = mMBend ?? eb.Layer;
                Out("0|LINE|8|{0}|10|~{1}|20|~{2}|11|~{3}|21|~{4}|31|0", layer.Name, p1.X, p1.Y, p2.X, p2.Y);
            }
            else
            {
                var layer = mBend ?? eb.Layer;
                Out("0|LINE|8|{0}|10|~{1}|20|~{2}|11|~{3}|21|~{4}|31|0", layer.Name, p1.X, p1.Y, p2.X, p2.Y);
            }

            // Write out bend parameters
            double angle = eb.Angle.R2D();
            if (mInteriorAngle)
                angle = (180 - Abs(angle)) * Geo.Sign(angle);
            Out("1001|ACADANNOTATIVE");
            Out("1000|BEND_ANGLE:{0}", angle);
            if (!string.IsNullOrEmpty(mMatlName))
                Out("1000|MATERIAL:{0}", mMatlName);
            if (!double.IsNaN(eb.Thickness))    // the 'scale' constant, handles mUnit conversion
                Out("1000|THICKNESS:{0}", scale * eb.Thickness);
            if (!double.IsNaN(eb.Radius))       // the 'scale' constant, handles mUnit conversion
                Out("1000|BEND_RADIUS:{0}", scale * eb.Radius);
            if (!double.IsNaN(eb.KFactor))
                Out("1000|K_FACTOR:{0}", eb.KFactor);
            if (!double.IsNaN(eb.VWidth))       // the 'scale' constant, handles mUnit conversion
                Out("1000|V_WIDTH:{0}", scale * eb.VWidth);
            if (!double.IsNaN(eb.Deduction))    // the 'scale' constant, handles mUnit conversion
                Out("1000|BEND_FACTOR:{0}", scale * eb.Deduction);
            Out("1000|BUMP_COUNT:{0}", eb.BumpCount);
        }

        #pragma warning restore CS0436 // Type conflicts with imported type

        /// <summary>
        /// Default-kind dimensions are written as just the DIMENSION header with layer and block
        /// name. The other kinds add their points, subtype data and the DSTYLE overrides.
        /// </summary>
        private void Save(E2Dimension ed)
        {
            var blk = ed.Block;
            string bname = blk.Name;
            // An empty block name falls back to the *D{UID} name that the BLOCKS section gives
            // non-default dimensions.
            if (bname == "")
                bname = $"*D{ed.UID}";
            Out("0|DIMENSION|8|" + ed.Layer.Name + "|2|" + bname);

            if (ed.DimType == E2Dimension.EKind.Default)
                return;

            // Annotation text
            if (!string.IsNullOrEmpty(ed.Text))
                Out("1|{0}", ed.Text);

            // Points for definition points and text
            Out("10|~{0}|20|~{1}|11|~{2}|21|~{3}", ed.PtDef.X, ed.PtDef.Y, ed.PtTxtMid.X, ed.PtTxtMid.Y);

            switch (ed)
            {
                // Angular -----------------------------
                case E2DimAngle eda:
                    Out("70|5|100|AcDb3PointAngularDimension");
                    Out("13|~{0}|23|~{1}|14|~{2}|24|~{3}", eda.P1.X, eda.P1.Y, eda.P2.X, eda.P2.Y);
                    Out("15|~{0}|25|~{1}", eda.Cen.X, eda.Cen.Y);
                    if (!eda.From3P)
                        Out("16|~{0}|26|~{1}|17|~{2}|27|~{3}", eda.P1Ext.X, eda.P1Ext.Y, eda.P2Ext.X, eda.P2Ext.Y);
                    Out("100|AcDbFluxDim");
                    Out("75|{0}", eda.From3P ? 1 : 0);
                    break;

                // Linear ------------------------------
                case E2Dim2P     ed2:
                    Out("70|0|100|AcDbRotatedDimension");
                    Out("13|~{0}|23|~{1}|14|~{2}|24|~{3}", ed2.P1.X, ed2.P1.Y, ed2.P2.X, ed2.P2.Y);
                    Out("50|{0}", ed2.Angle.R2D().Round(6));
                    if (ed2.TxtPos == Sheaf.EDimTextPos.Horizontal)
                        Out("53|{0}", (-ed2.Angle.R2D()).Round(6));
                    Out("100|AcDbFluxDim");
                    break;

                // Ordinate ----------------------------
                case E2DimOrd edo:
                    int etype = 6;
                    if (edo.Angle == 0.0)
                        etype += 64;
                    Out("70|{0}|100|AcDbOrdinateDimension", etype);
                    Out("13|~{0}|23|~{1}|14|~{2}|24|~{3}", edo.PtRef.X, edo.PtRef.Y, edo.Pt.X, edo.Pt.Y);
                    Out("53|{0}", edo.Angle.R2D());
                    Out("100|AcDbFluxDim");
                    break;

                // Radius ------------------------------
                case E2DimRad edr:
                    bool isRad = edr.RadKind == E2DimRad.EKind.Radius;
                    string cls = isRad ? "AcDbRadialDimension" : "AcDbDiametricDimension";
                    Out("70|{0}|100|{1}", isRad ? 3 : 4, cls);
                    Out("15|~{0}|25|~{1}", edr.Pt.X, edr.Pt.Y);
                    Out("100|AcDbFluxDim");
                    Out("75|{0}", edr.CenterPoint ? 1 : 0);
                    break;

                // Callout -----------------------------
                case E2DimCallout edc:
                    Out("70|6");
                    Out("100|AcDbCalloutDimension");
                    Out("13|~{0}|23|~{1}|14|~{2}|24|~{3}", edc.PtRef.X, edc.PtRef.Y, edc.Pt.X, edc.Pt.Y);
                    Out("100|AcDbFluxDim");
                    break;
            }

            // Final AutoCAD stuff
            Out("1001|ACADANNOTATIVE");
            Out("1000|DSTYLE|1002|{{");
            // DSTYLE overrides are written as pairs: a 1070 value naming the variable number, then
            // its value. The lengths use '~', so they are scaled like coordinates.
            Out("1070|41|1040|~{0}|1070|42|1040|~{1}|1070|44|1040|~{2}|1070|140|1040|~{3}", ed.ArrowSize, ed.Offset, ed.Extend, ed.TxtSize);
            Out("1070|77|1070|{0}|1070|179|1070|{1}|1070|271|1070|{2}", (int)ed.TxtPos, ed.AngDecimals, ed.LinDecimals);
            Out("1002|}}");
        }

        private void Save(E2Insert ei)
        {
            Out("0|INSERT|8|" + ei.Layer.Name + "|2|" + ei.BlockName);
            // The insertion point is scaled. The X and Y scale factors and the angle, in degrees,
            // are not.
            Out("10|~{0}|20|~{1}|41|{2}|42|{3}|50|{4}", ei.Pt.X, ei.Pt.Y, ei.XScale, ei.YScale, ei.Angle.R2D().Round(6));
        }

        private void Save(E2Text et)
        {
            // Derives the horizontal and vertical alignment codes from one alignment number. A
            // value of 1 gives 72 = 0 and 73 = 3; a value of 9 gives 72 = 2 and 73 = 1.
            int halign = ((int)et.Alignment + 2) % 3;
            int valign = 4 - ((int)et.Alignment + 2) / 3;
            Out("0|TEXT|8|{0}|10|~{1}|20|~{2}|40|~{3}", et.Layer.Name, et.Pt.X, et.Pt.Y, et.Height);
            Out("50|{0}", et.Angle.R2D().Round(6));   // 50=rotation 1=text 72/73=alignment
            // The text string bypasses Out, so a '|' or brace inside it cannot split or break the
            // pairing.
            mStm.WriteLine(mTab + "1");
            mStm.WriteLine(et.Text);
            Out("72|{0}|73|{1}", halign, valign);
            Out("11|~{0}|21|~{1}|31|0", et.Pt.X, et.Pt.Y);
        }

        private void Save(E2Point ep)
        {
            Out("0|POINT|8|{0}|10|~{1}|20|~{2}", ep.Layer.Name, ep.Pt.X, ep.Pt.Y);
        }

        /// <summary>
        /// A solid always has four corners in DXF. Point i uses codes 10+i, 20+i and 30+i, so the
        /// third point uses 12/22/32.
        /// </summary>
        private void Save(E2Solid es)
        {
            // Always output a quad
            Out("0|SOLID|8|{0}", es.Layer.Name);
            for (int i = 0; i < es.Pts.Count; i++)
                Out("{0}|~{1}|{2}|~{3}|{4}|0", 10 + i, es.Pts[i].X, 20 + i, es.Pts[i].Y, 30 + i);
            // With three points, the third is repeated as the fourth corner, which gives a
            // triangle.
            if (es.Pts.Count == 3)
                Out("13|~{0}|23|~{1}|33|0", es.Pts[2].X, es.Pts[2].Y);
        }

        private void Save(E2Spline es)
        {
            var spl = es.Spline;
            Out("0|SPLINE|8|" + es.Layer.Name);
            int npts = spl.Ctrl.Count();
            // Flags are built by adding bits: 8 for planar, 1 more if closed and 4 more if
            // rational. A closed rational spline gets 13.
            int flags = 8;          // 8 = planar
            if (spl.IsClosed)
                flags += 1;
            if (spl.IsRational)
                flags += 4;         // 4 = rational
            Out("70|{0}|71|{1}|72|{2}|73|{3}", flags, npts - spl.CSegs, spl.Knot.Count(), npts);

            // Start and end tangents are written without '~', so they are not unit-scaled.
            Out("12|{0}|22|{1}|13|{2}|23|{3}", spl.StartT.X, spl.StartT.Y, spl.EndT.X, spl.EndT.Y);

            // Knots
            foreach (double v in spl.Knot)
                Out("40|~{0}", v);

            // Control points
            foreach (Point2 pt in spl.Ctrl)
                Out("10|~{0}|20|~{1}", pt.X, pt.Y);
        }

        private void Save(Layer2 layer)
        {
            // A '|' in a layer name would break the pair splitting in Out, so it is replaced with
            // '-'. The layer object is changed in place, and every later record naming this layer
            // uses the new name.
            layer.Name = layer.Name.Replace('|', '-');

            // Output visibility data.  Negative color is invisible
            int cval = 0;
            int cidx = ConvertToACADColor(layer.Color);
            // A hidden layer gets flag 64 and a negated color index. A locked layer then overrides
            // the flag with 68. A black-to-gray index of 0 stays 0 when negated, so the check
            // below still turns it into 8.
            if (!layer.Visible) { cval = 64; cidx = -cidx; }
            if (layer.Locked) cval = 68;
            if (cidx == 0 && mOutBlackToGray)
                cidx = 8;

            // Output as LAYER table entry 
            Out("0|LAYER|70|{0}|2|{1}|62|{2}|6|{3}",
                cval, layer.Name, cidx, layer.LineType.ToString().ToUpper());
        }

        /// <summary>
        /// In inch mode every '~' value is divided by 25.4, the inch/millimeter factor also written
        /// as DIMALTF. Otherwise values are written unchanged.
        /// </summary>
        private double Scale => mUnit == EUnit.Inch ? 0.03937007874015748 : 1.0;
    }
}
