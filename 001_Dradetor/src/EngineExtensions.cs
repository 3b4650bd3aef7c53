/*
 * Extension helpers for part import and punch tooling. The main routine, IdentifySplShapes,
 * searches a part's drawing for groups of closed plines that match a stored special shape. Each
 * match is swapped for a transformed copy of the shape, a marker pline is added, and per-shape
 * counts go into the part's garnishes and FormCount. The other helpers map API exception codes to
 * E values and refine an imperfect-drawing error. They also read the tools a punch machine used,
 * either from INI keys or from a dynamic part/layout object, and do small lookups for machine
 * filters, settings key lists and the PPI file check.
 */
using Flux.API;
using MetaCAMLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
    internal static class EngineExtensions
    {
        /// <summary>
        /// Either flag is enough, and a missing Bend or Cut section counts as false rather than
        /// throwing.
        /// </summary>
        public static bool IsToolingOutputEnabled(this DradetorSettings set) => set.Bend?.SaveOutputs == true || set.Cut?.SaveCutTooling == true;

        /// <summary>
        /// Maps the exception's result code to an E value through a fixed table, falling back for
        /// unlisted codes.
        /// </summary>
        internal static E ToPXErr(this APIException ex, S a)
        {
            E err = (E)(-1);
            switch (ex.Code)
            {
                case EResult.FatalMatrixErrs:
                    err = (E)1000;
                    break;
                case EResult.MultiplePerimeters:
                    err = E.DL2Imperfect;
                    break;
                case EResult.DisjointPerimeters:
                    err = 0;
                    break;
                case EResult.VOIDItem:
                    err = E.VOIDItem;
                    break;
                default:
                    // For unlisted codes, the result is (E)(-1) when BA.DeveloperMC is set and 0
                    // otherwise.
                    err = BA.DeveloperMC ? (E)(-1) : 0;
                    break;
            }

            return err;
        }

        /// <summary>
        /// Tries each usable special shape against the part's drawing, edits the drawing in place,
        /// and records garnishes on P. The returned value comes from fatalerr, which stays false on
        /// every path shown.
        /// </summary>
        internal static bool IdentifySplShapes(this Flux.API.Part part, Part P, ImportSettings set)
        {
            // Make sure the form data is erased, if not already.
            if (!P.Garnishes.IsBlank())
            {
                // The clearing runs before the settings check, so stale forming data is wiped from
                // memory and the database even when identification is switched off.
                P.FormCount = 0;
                P.Garnishes.Clear();

                DB.Exec("DELETE FROM Garnishes WHERE DocID={0} AND Kind={1}", P.ID, EGarnish.Forming);
            }

            // If shape identification is not requested, then it's a no-op.
            if (!set.IdentifySplShapes) return false;

            // FormScan's fields are assigned one by one before use; the struct is later passed by
            // ref to addFormPl so its cForms increments reach this copy.
            FormScan a;
            a.cForms = 0;

            var fatalerr = false;

            // Convert the drawing into plines, make sure all is valid.
            a.dwg = part.Dwg; if (a.dwg is null) { P.FormCount = a.cForms; return fatalerr; }
            var plines = a.dwg.Entities.OfType<E2Pline>().Select(x => (x.Pline, x.Layer.Name, x.Layer.Color)).ToArray();

            // The outer perimeter is the first closed outer pline that is not already on the
            // Footprint layer.
            var outer = plines.FirstOrDefault(x
                => x.Pline.IsOuter && x.Pline.IsClosed && !x.Name.EqualsIC("Footprint"));

            // If outer exists, standardize all necessary layers before we begin.
            if (outer.Pline is not null)
            {
                // Footprint is the layer addFormPl writes matched shapes to, so a repeat run first
                // moves such plines back onto the outer's layer and colour by replacing each pline
                // with itself.
                for (var z = 0; z < plines.Length; z++)
                {
                    var y = plines[z];
                    if (y.Name.EqualsIC("Footprint"))
                        a.dwg.ReplacePline(y.Pline, y.Pline, outer.Name, outer.Color);
                }
            }

            // Find the bottom-left corner of every pline and sort the plines by the distance of their centre from the origin.
            var c = (plines: (from x in a.dwg.Entities.OfType<E2Pline>().Select(x => x.Pline)
                              let corner = GetCornerAndDistance(x)
                              orderby corner.dist
                              select (x, corner)).ToArray(),
                    forms: null as int[],
                    nForm: 0
            );
            // The plines are read again from the drawing after the layer changes and sorted by
            // squared centre distance. forms[k] is -1 while pline k is unclaimed, and otherwise
            // holds the index of the shape that claimed it.
            c.forms = c.plines.Select(x => -1).ToArray();

            (SplShape, E2Pline[])[] splprofiles = (from s in SplShape.All where s.UseShape
                                                   let e2plines = s.FPart.Dwg?.Entities.OfType<E2Pline>().ToArray()
                                                   where !e2plines.IsBlank()
                                                   orderby e2plines.Length descending
                                                   select (s, e2plines)).ToArray();
            // Iterate over all shapes.
            for (c.nForm = 0; c.nForm < splprofiles.Length; c.nForm++)
            {
                // Shapes run in descending order of pline count, so shapes with more plines claim
                // part plines before smaller shapes get a chance. mat0 holds the first transform
                // of a match and is reset by clearMatches.
                Matrix2 mat0 = null;
                var spl = splprofiles[c.nForm];
                // Sorting the shape plines by the same centre-distance measure as the part plines
                // lets both lists be walked in a similar order.
                var shplines = (from x in spl.Item2 where x.Pline.IsClosed // Ignore any open plines in the shape. 
                                let corner = GetCornerAndDistance(x.Pline)
                                orderby corner.dist                        // Order the shape plines by the distance of their centre.
                                select (x.Pline, x, x.Layer, corner)).ToArray();

                // The open pline starting at the origin marks the shape.
                var markent = spl.Item2.FirstOrDefault(x => !x.Pline.IsClosed && x.Pline.P1.EQ(Point2.Zero));

                // A shape's own Delta wins; if it is 0 the settings value is used when positive,
                // else 0.001. For example, Delta 0 with a setting of 0.005 gives 0.005, and Delta
                // 0 with a setting of 0 gives 0.001.
                double delta;
                if ((delta = spl.Item1.Delta) == 0)
                    delta = set.ShapeIdentificationDelta > 0.0 ? set.ShapeIdentificationDelta : 0.001;

                // cShapes counts matches of this shape only, for its garnish; a.cForms counts
                // across all shapes.
                int cShapes = 0;                                                     // Count of shapes in the part.
                var matches = new List<(int nPline, Tuple<double, Vector2> match)>();// The indices of the the pline that matches our shape pline.
                // matchdata and computed cache each shape-pline/part-pline comparison for this
                // shape across every k, so each pair is compared at most once.
                var matchdata = new Tuple<double, Vector2>[shplines.Length, c.plines.Length];
                var computed = new bool[shplines.Length, c.plines.Length];
                // tmp marks part plines already taken in the current attempt, so two shape plines
                // cannot claim the same part pline.
                var tmp = new bool[c.plines.Length];
                for (var k = 0; k < c.plines.Length; k++)                            // Iterate over all plines that are already not forms.
                {
                    if (c.forms[k] >= 0) continue;

                    void clearMatches()
                    { matches.Clear(); mat0 = null; }
                    void clearTmp(int n) { tmp[n] = false; }

                    // A null result is cached like any other; the computed flag is what tells a
                    // cached null apart from a pair not yet compared.
                    Tuple<double, Vector2> computeSimility(int nShp, int nPline)
                    {
                        // Return the previous match if it exists.
                        Tuple<double, Vector2> retval = null;
                        if (computed[nShp, nPline])
                            retval = matchdata[nShp, nPline];
                        else
                        {
                            // SimilarTo yields a (rotation angle, translation) pair, as read back
                            // in addFormPl, or null when the plines do not match within delta.
                            matchdata[nShp, nPline] = retval = shplines[nShp].Item1.SimilarTo(c.plines[nPline].Item1, false, delta);

                            // Mark the element as computed.
                            computed[nShp, nPline] = true;
                        }
                        return retval;
                    }
                    bool isSimilar(in int n, in Tuple<double, Vector2> matchdata)
                    {
                        return matchdata is not null;
                    }

                    clearMatches();                                             // Reset the matches.
                    // tmp is cleared at the start of every attempt so marks from a failed attempt
                    // don't block the next one.
                    LinqExtensions.For(tmp, clearTmp);

                    for (var m = 0; m < shplines.Length; m++)                   // Iterate over all shapes.
                    {
                        // The scan starts at the anchor k, so every match in an attempt lies at or
                        // after k in distance order.
                        for (var n = k; n < c.plines.Length; n++)               // Iterate over all plines.
                        {
                            if (c.forms[n] >= 0 || tmp[n]) continue;

                            var simlityData = computeSimility(m, n);            // Compute the similarity, reusing any earlier result.

                            if (simlityData is not null && isSimilar(n, simlityData))
                            {
                                // Add the current match and mark the pline as visited.
                                matches.Add((n, simlityData));
                                tmp[n] = true;

                                // The first free matching pline in distance order is taken for
                                // this shape pline.
                                break;
                            }
                        }

                        // The count reaches shplines.Length only if every shape pline found a
                        // match; one miss leaves the attempt short, and nothing is added for this
                        // k.
                        if (matches.Count == shplines.Length)                   // If each shape pline matched, add the form.
                        {
                            var nx = matches[0].nPline;
                            addFormPl(ref a);

                            // The outer loop's k++ then resumes just past the first match. For
                            // example, from k=2 with the first shape pline matched at index 5, the
                            // next attempt anchors at 6.
                            k = nx;
                            break;
                        }

                        // Turns the current matches into a form in the drawing, then always clears
                        // them via finally, even if a drawing call throws.
                        void addFormPl(ref FormScan a)
                        {
                            if (matches.Count == 0) return;

                            try
                            {
                                // mat0 is null here after clearMatches, so firstMat becomes the
                                // first match's matrix and later places the marker pline.
                                var firstMat = mat0;
                                var shapecol = new Flux.API.Color32(Color32.DarkRed.R, Color32.DarkRed.G, Color32.DarkRed.B);
                                var appLayer = spl.Item1.RetainLyrs;
                                for (var i = 0; i < matches.Count; i++)
                                {
                                    // shplines[i] pairs with matches[i] because matches are
                                    // appended in shape-pline order and all of them matched.
                                    var (pline, e2pline, origlyr, _) = shplines[i];
                                    var pl2 = pline.Clone();

                                    // The clone is unfrozen for the transform and frozen again
                                    // before it goes into the drawing.
                                    pl2.IsFrozen = false;
                                    var (angle, trn) = matches[i].match;
                                    // Combines the matched rotation about the origin with the
                                    // matched translation, mapping the shape's own coordinates
                                    // onto the part pline.
                                    var mat = Matrix2.Rotation(Point2.Zero, angle) * Matrix2.Translation(trn.X, trn.Y);
                                    firstMat ??= mat;
                                    pl2.Xform(mat);
                                    pl2.IsFrozen = true;

                                    var shapelyr = "Footprint";
                                    // With RetainLyrs, each copy keeps its layer and colour from
                                    // the shape drawing instead of Footprint in dark red.
                                    if (appLayer) { shapelyr = origlyr.Name; shapecol = origlyr.Color; }

                                    // The part's original pline is replaced by the transformed
                                    // shape pline; it stays marked in c.forms, so it is never
                                    // matched again.
                                    a.dwg.ReplacePline(c.plines[matches[i].nPline].Item1, pl2, shapelyr, shapecol);
                                }

                                Pline markpline;
                                var shapeLyr = spl.Item1.Layer;
                                // The shape's open pline starting at the origin becomes the
                                // marker, moved by the first match's transform. Its layer is the
                                // shape's Layer, unless RetainLyrs applies the marker's own layer.
                                if (markent is not null)
                                {
                                    markpline = markent.Pline.Clone();
                                    markpline.Xform(firstMat);
                                    if (appLayer)
                                    {
                                        var markentlyr = markent.Layer;
                                        shapeLyr = markentlyr.Name;
                                        shapecol = markentlyr.Color;
                                    }
                                }
                                else
                                {
                                    // Without a marker pline, a unit line from the origin along +X
                                    // is transformed instead, recording where the shape's origin
                                    // and X direction landed.
                                    markpline = Pline.MakeLine(Point2.Zero * firstMat, new Point2(1.0, 0.0) * firstMat);
                                }

                                markpline.IsFrozen = true;
                                a.dwg.AddPline(markpline, shapeLyr, shapecol);
                                a.cForms++; cShapes++;
                                // Claimed plines take this shape's index, so later anchors and
                                // later shapes skip them.
                                matches.ForEach(x => c.forms[x.nPline] = c.nForm);
                            }
                            finally { clearMatches(); }
                        }
                    }
                }

                // One SplShape garnish is added per shape that matched at least once, carrying its
                // match count.
                if (cShapes > 0)
                {
                    P.Garnishes.Add(new()
                    {
                        Kind = EGarnish.SplShape,
                        DocID = P.ID,
                        GarnishID = spl.Item1.UID,
                        Count = cShapes,
                        Height = 0
                    });
                }
            }

            P.FormCount = a.cForms;
            return fatalerr;
        }

        /// <summary>
        /// Only DL2Imperfect is refined: no closed plines gives DL1NoPluses, and more than one
        /// outer pline gives DL1MultiPerims. An empty or missing drawing, or any other error,
        /// passes through unchanged.
        /// </summary>
        internal static E GetFinalError(this Flux.API.Part part, E err)
        {
            var dwg = part.Dwg;
            if (dwg is not null && err == E.DL2Imperfect)
            {
                var plines = dwg.Entities.OfType<E2Pline>().Select(x => x.Pline).ToArray();
                if (plines.Length > 0)
                {
                    if (!plines.Any(x => x.IsClosed))
                        err = E.DL1NoPluses;
                    else if (plines.Count(x => x.IsOuter) > 1)
                        err = E.DL1MultiPerims;
                }
            }
            return err;
        }

        internal static bool IsComponent(this Flux.API.Part part) => part.Category is Flux.API.Part.ECategory.Component;
        /// <summary>
        /// Casting to object makes overload resolution pick the dynamic-parameter ScanUsedTools
        /// rather than the INI extension, since object does not convert implicitly to INI.
        /// </summary>
        internal static Tuple<PTool, UsedTool>[] GatherUsedTools(this IaLayout lyt, CutMachine mac) => ScanUsedTools((object)lyt, mac);
        internal static Tuple<PTool, UsedTool>[] GatherUsedTools(this IaPart part, CutMachine mac) => ScanUsedTools((object)part, mac);
        internal static Tuple<PTool, UsedTool>[] ScanUsedTools(this INI ini, CutMachine mac)
        {
            // Null, not an empty array, comes back for a non-punch machine or when ToolCount is 0.
            if (!mac.IsPunch()) return null;
            int toolCt = ini.GetN("ToolCount"); if (toolCt is 0) return null;
            return Enumerable.Range(0, toolCt).Select(i =>
            {               // UID, Shape, Params, Angle, Stn, Index, Range, Hits, Name
                // Keys are numbered from 1 (Tool1 … ToolN), while the indices used here run from
                // 0. A record with fewer than nine fields, or an unparsable number or Guid, throws
                // and aborts the whole scan.
                var line = ini.GetS("Tool" + (i + 1)).Split(',');
                if (!line.IsBlank())
                    line = line.Select(x => x.Trim()).ToArray();
                // An unrecognised shape name leaves shape at the enum's default value instead of
                // failing.
                Enum.TryParse<PTool.EShape>(line[1], out PTool.EShape shape);
                // Parameters are separated by semicolons and parsed with float.Parse, which
                // follows the current culture.
                var Params = line[2].IsBlank() ? null : line[2].Split(';').Select(s => float.Parse(s)).ToArray();
                var tool = new PTool()
                {
                    UID = Guid.Parse(line[0]),
                    Shape = shape,
                    Range = line[6],
                };
                // Values are copied by index into the tool's existing Params array, so that array
                // must be at least as long as the list.
                if (Params is not null)
                    for (int n = 0; n < Params.Length; n++)
                        tool.Params[n] = Params[n];
                tool.Name = line[8].Trim('"');

                // Indexing is true when the field appears inside "yes,1", ignoring case; for
                // example "Yes" or "1" give true and "no" gives false.
                var usedtool = new UsedTool()
                {
                    ToolID = tool.UID,
                    Angle = float.Parse(line[3]),
                    MachineID = mac.ID,
                    StnID = short.Parse(line[4]),
                    Hits = int.Parse(line[7]),
                    Indexing = "yes,1".ContainsIC(line[5])
                };
                return Tuple.Create(tool, usedtool);
            }).ToArray();
        }

        private static Tuple<PTool, UsedTool>[] ScanUsedTools(dynamic part, CutMachine mac)
        {
            if (!mac.IsPunch()) return null;
            // The property call with index -1 and code 0 supplies the tool count; the per-tool
            // codes below each feed the field they are assigned to.
            int toolCt = int.Parse(part.GetUsedToolProp(-1, 0));
            return Enumerable.Range(0, toolCt).Select(i =>
            {
                Enum.TryParse<PTool.EShape>(part.GetUsedToolProp(i, 11000), out PTool.EShape shape);

                // These parameters are comma-separated, unlike the semicolons in the INI form, and
                // empty entries are dropped.
                string[] paramStrs = ((string)part.GetUsedToolProp(i, 11001)).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var Params = paramStrs.Select(s => float.Parse(s)).ToArray();

                // Here Params is replaced as a whole, and Range and Indexing are left unset.
                var tool = new PTool()
                {
                    UID = Guid.Parse(part.GetUsedToolProp(i, 502)),
                    Shape = shape,
                    Params = Params,
                };
                tool.Name = part.GetUsedToolProp(i, 17);

                var usedtool = new UsedTool()
                {
                    ToolID = tool.UID,
                    MachineID = mac.ID,
                    StnID = short.Parse(part.GetUsedToolProp(i, 1)),
                    Angle = float.Parse(part.GetUsedToolProp(i, 4)),
                    Hits = int.Parse(part.GetUsedToolProp(i, 10))
                };
                return Tuple.Create(tool, usedtool);
            }).ToArray();
        }

        public static IEnumerable<CutMachine> GetFluxMachines(this IEnumerable<CutMachine> mcs) => mcs.Where(x => !x.IsMCAM);
        public static IEnumerable<CutMachine> GetMCAMMachines(this IEnumerable<CutMachine> mcs) => mcs.Where(x => x.IsMCAM);
        /// <summary>
        /// A null settings object gives null rather than a key list.
        /// </summary>
        public static IEnumerable<string> GetMtlKeysOrDefault(this ImportSettings set) => set?.MaterialKeys.SConcat("pxRawMaterial");
        public static IEnumerable<string> GetRevisionKeysOrDefault(this ImportSettings set) => set?.RevisionKeys.SConcat("pxRevision");
        public static IEnumerable<string> GetThicknessKeysOrDefault(this ImportSettings set) => set?.ThicknessKeys.SConcat("pxThickness");
        /// <summary>
        /// For example, "pxThickness" counts as internal, while "px" itself does not because it is
        /// only two characters long.
        /// </summary>
        internal static bool IsInternalMiscKey(this string str) => !str.IsBlank() && str.Length > 2 && str.StartsWith("px");

        public static bool HasPPIFile(this Part part) => HasPPIFile(part.CADPath);
        /// <summary>
        /// Both the CAD file and the path that ChangePathExtn("ppi") derives from it must exist as
        /// files.
        /// </summary>
        private static bool HasPPIFile(string cadfile) => cadfile.IsFile() && cadfile.ChangePathExtn("ppi").IsFile();

        /// <summary>
        /// The distance is the squared distance of the bounding-box centre, used only for ordering.
        /// For example, a box from (2,0) to (6,4) has centre (4,2), dist 20 and corner (2,0).
        /// </summary>
        internal static (Point2 corner, double dist) GetCornerAndDistance(Pline p)
        {
            var bbox = p.Bound;
            var cx = (bbox.XMax + bbox.XMin) / 2f;
            var cy = (bbox.YMax + bbox.YMin) / 2f;
            var dist = cx * cx + cy * cy;
            return (new Point2(bbox.XMin, bbox.YMin), dist);
        }

        /// <summary>
        /// Carries the drawing being edited and the running form count between IdentifySplShapes
        /// and its local addFormPl.
        /// </summary>
        private struct FormScan
        {
            public Drawing2 dwg;
            public int cForms;
        }
    }
}
