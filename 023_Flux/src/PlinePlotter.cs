/*
 * Collects named, coloured polylines and draws them together in one 2D drawing handed to Hub.Edit.
 * Adding a graph only stores it. EmitDwg unions every stored polyline's bound, plus the origin
 * when asked, and uses that shared bound to size the guide lines and axes before adding each
 * polyline on a layer got by its name and colour.
 */
namespace Flux
{
    internal class PlinePlotter
    {
        private class PlineGraph
        {
            public PlineGraph(string name, Pline pline, Color32 clr)
            {
                Name = name;
                Pline = pline;
                Clr = clr;
            }

            public Pline Pline { get; }
            public Color32 Clr { get; }
            public string Name { get; }
        }

        /// <summary>
        /// When true, the origin joins the bound, so both axes are drawn. For example, a graph
        /// spanning x 5..10 then gets guide and axis lines starting at x 0.
        /// </summary>
        readonly bool mIncludeOrigin;
        readonly List<PlineGraph> mGraphs = new();

        public PlinePlotter(bool includeOrigin = false)
        {
            mIncludeOrigin = includeOrigin;
        }

        public void AddPlineGraph(string name, Pline p, Color32 clr)
        {
            mGraphs.Add(new PlineGraph(name, p, clr));
        }

        public void EmitDwg(IEnumerable<double> ymarks = null, IEnumerable<double> xmarks = null)
        {
            var bound = mGraphs.Select(a => a.Pline.Bound).Aggregate(Bound2.Empty, (sum, next) =>
            {
                sum.Union(next);
                return sum;
            });
            if (mIncludeOrigin)
                bound.Union(Point2.Zero);

            var dwg = new Drawing2();

            // Marks outside the bound are dropped, and each kept mark becomes a line across the
            // full bound. With an X range of 0..10, xmarks {1, 50} give one vertical line at x=1.
            if (xmarks != null)
            {
                var layer = new Layer2("X's", Color32.Gray(160));
                dwg.Layers.Add(layer);
                foreach (var x in xmarks.Where(a => a >= bound.XMin && a <= bound.XMax))
                    dwg.Entities.Add(new E2Pline(Pline.MakeLine(Geo.P2(x, bound.YMin), Geo.P2(x, bound.YMax))) { Layer = layer });
            }
            if (ymarks != null)
            {
                var layer = new Layer2("Y's", Color32.Gray(160));
                dwg.Layers.Add(layer);
                foreach (var x in ymarks.Where(a => a >= bound.YMin && a <= bound.YMax))
                    dwg.Entities.Add(new E2Pline(Pline.MakeLine(Geo.P2(bound.XMin, x), Geo.P2(bound.XMax, x))) { Layer = layer });
            }
            // An axis is drawn only when zero lies inside the bound on the other coordinate, so a
            // plot lying wholly above y=0 gets no horizontal axis.
            if (bound.YMin <= 0 && bound.YMax >= 0)
            {
                dwg.Layers.Add(new Layer2("X", Color32.Black, ELType.CENTER));
                dwg.Entities.Add(new E2Pline(Pline.MakeLine(Geo.P2(bound.XMin, 0), Geo.P2(bound.XMax, 0))) { Layer = dwg.GetLayer("X", false) });
            }
            if (bound.XMin <= 0 && bound.XMax >= 0)
            {
                dwg.Layers.Add(new Layer2("Y", Color32.Black, ELType.CENTER));
                dwg.Entities.Add(new E2Pline(Pline.MakeLine(Geo.P2(0, bound.YMin), Geo.P2(0, bound.YMax))) { Layer = dwg.GetLayer("Y", false) });
            }
            foreach (var x in mGraphs)
            {
                var layer = dwg.GetLayer(x.Name, x.Clr);
                dwg.Entities.Add(new E2Pline(x.Pline) { Layer = layer });
            }

            Hub.Edit(dwg);
        }
    }
}
