/*
 * Provides null-tolerant invocation helpers for property-change handlers and actions, plus small
 * helpers on shapes and profiles. MakeExtrudedDwg lays a profile out flat as a drawing with a bend
 * line for each bend and a rectangle around everything.
 */
using System;

namespace Flux
{
    public static class ComponentModelExtensions
    {
        public static void Fire(this PropChangedHandler handler, object sender, EProp eprop)
        {
            if (handler != null)
            {
                handler(sender, eprop);
            }
        }

        public static void Fire(this Action act)
        {
            if (act != null)
            {
                act();
            }
        }
    }

    public static class ExtensionsEx
    {
        public static bool IsRectangle(this ShapeId sid)
        {
            return sid == ShapeId.Rectangle || sid == ShapeId.RoundRectangle;
        }

        /// <summary>
        /// y runs across the unfolded width. Each segment adds its flat length, and each bend adds
        /// its developed length with the bend line at its middle. For example, flats 10 and 20 with
        /// a bend of 4 put the bend line at y 12 inside a 0..endlen by 0..34 rectangle.
        /// </summary>
        public static Part MakeExtrudedDwg(this Profile p)
        {
            var dwg = new Drawing2();
            double y = 0;
            double endlen = p.ExtrudeLength;

            foreach (var s in p.Segments)
            {
                y += s.FlatLength;
                if (s.Next != null)
                {
                    double bdlen = s.BendDevelopedLength;
                    y += bdlen / 2;
                    var e = new E2Bendline(Geo.P2(0, y, endlen, y), s.Angle.D2R(), p.Thickness, s.Radius)
                    {
                        KFactor = p.KFactor,
                    };
                    // BumpCount is set only when there are more than two steps.
                    if (s.BumpSteps > 2)
                    {
                        e.BumpCount = (short)s.BumpSteps;
                    }
                    dwg.Entities.Add(e);
                    y += bdlen / 2;
                    // Linking the segment to its bend line through the shared UID.
                    s.UID = e.UID;
                }
            }
            dwg.Add(Pline.MakeRectangle(0, 0, endlen, y));

            return new Part { Dwg = dwg, MatlName = p.MatlName, Thickness = p.Thickness };
        }
    }
}
