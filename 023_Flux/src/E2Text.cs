/*
 * Text entity whose stroke geometry is built lazily. Compute asks the VectorFont named by Fontname
 * for glyph polylines, places them with a shear, scale, rotation and translation, and caches them
 * together with an outline rectangle and a width. Every setter passes Redraw to BA.Set or FX.Set,
 * and Redraw drops the cache, so the next read of Plines, Width, Bound or GetOuterPoints rebuilds
 * it. GetMTexts turns cleaned multi-line text into one array of texts per line, with stacked parts
 * as extra texts placed above and below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace Flux
{
    public sealed class E2Text : Entity2
    {
        public E2Text(string text, Point2 pt, double fHeight, string font, double fAngle = 0, bool iFromDXF = false)
        {
            Pt = pt;
            // Height is kept positive, so a negative input does not mirror the text.
            Height = Abs(fHeight);
            Fontname = font;
            Angle = fAngle;
            // DXF strings are cleaned first, which can turn "<>" into a null Text.
            Text = iFromDXF ? DXFTextCleaner.Clean(text) : text;
        }

        [Used]
        E2Text() { }


        public static IEnumerable<E2Text[]> GetMTexts(string text, Point2 pt, ETextAlign align, double fHeight, string font, bool iFromDXF = false)
        {
            if (iFromDXF)
            {
                text = DXFTextCleaner.Clean(text);
            }
            var lines = text.Split('\n');
            var dyline = fHeight * VectorFont.Get(font).LineSpacing;
            var ytop = 0d;
            // ((int)align - 1) / 3 picks the vertical group, as in VectorFont.GetPlines. Groups 1
            // and 2 raise the first line by half or all of the block height. For example, three
            // lines with height 2 and LineSpacing 1.25 give dyline 2.5, and group 1 places the
            // lines at +2.5, 0 and -2.5.
            switch (((int)align - 1) / 3)
            {
                case 1: ytop = (lines.Length - 1) * dyline / 2; break;
                case 2: ytop = (lines.Length - 1) * dyline; break;
            }

            foreach (var line in lines)
            {
                var pt1 = pt.MoveY(ytop);
                ytop -= dyline;
                var newStrings = new List<E2Text>();
                // A line splits into at most three pieces: the main text, then the upper and lower
                // stacked parts that DXFTextCleaner produced. Any further '|' stays inside the
                // third piece.
                var parts = line.Split(new[] { '|' }, 3);
                var t = new E2Text(parts[0], pt1, fHeight, font, 0, false)
                {
                    Alignment = align
                };
                newStrings.Add(t);
                if (parts.Length > 1)
                {
                    // The stack anchor moves down by the height (or by half of it for the middle
                    // group). It also moves right by the full or half width (for the left or
                    // centre column), so it sits at the main text's right end. The upper part goes
                    // one height above the anchor and the lower part one height below, both
                    // left-aligned.
                    var n = (int)align - 1;
                    switch (n / 3)
                    {
                        case 0: pt1 = pt1.MoveY(-fHeight); break;
                        case 1: pt1 = pt1.MoveY(-fHeight / 2); break;
                    }
                    switch (n % 3)
                    {
                        // Reading t.Width runs Compute on the main text.
                        case 0: pt1 = pt1.MoveX(t.Width); break;
                        case 1: pt1 = pt1.MoveX(t.Width / 2); break;
                    }
                    newStrings.Add(new E2Text(parts[1], pt1.MoveY(fHeight), fHeight, font, 0, false)
                    {
                        Alignment = ETextAlign.Left
                    });
                    if (parts.Length > 2)
                    {
                        newStrings.Add(new E2Text(parts[2], pt1.MoveY(-fHeight), fHeight, font, 0, false)
                        {
                            Alignment = ETextAlign.Left
                        });
                    }
                }
                yield return newStrings.ToArray();
            }
        }

        public ETextAlign Alignment
        {
            get { return mAlignment; } set { BA.Set(ref mAlignment, value, Redraw); }
        }
        public double Angle
        {
            get { return mAngle; } set { BA.Set(ref mAngle, value, Redraw); }
        }
        public double DYExtra
        {
            get { return mDYExtra; } set { BA.Set(ref mDYExtra, value, Redraw); }
        }
        /// <summary>
        /// The font is resolved on first use and forgotten when Fontname changes, so the next
        /// access fetches it again from the VectorFont cache.
        /// </summary>
        public VectorFont Font { get { return _font ?? (_font = VectorFont.Get(Fontname)); } }
        public string Fontname
        {
            get { return mFontname; }
            set { BA.Set(ref mFontname, value, () => { _font = null; Redraw(); }); }
        }
        public double Height
        {
            get { return mHeight; } set { BA.Set(ref mHeight, value, Redraw); }
        }
        public double Oblique
        {
            // Oblique and XScale are stored as float.
            get { return mOblique; } set { BA.Set(ref mOblique, (float)value, Redraw); }
        }
        public Point2 Pt
        {
            get { return mPt; } set { FX.Set(ref mPt, value, Redraw); }
        }
        /// <summary>
        /// Plines, Width and Bound first rebuild the geometry if a setter invalidated it.
        /// </summary>
        public IEnumerable<Pline> Plines { get { Compute(); return _plines; } }
        public string Text
        {
            get { return mText; } set { BA.Set(ref mText, value, Redraw); }
        }
        public double Width { get { Compute(); return _width; } }
        public double XScale
        {
            get { return mXScale; } set { BA.Set(ref mXScale, (float)value, Redraw); }
        }
        
        
        public override Bound2 Bound { get { Compute(); return _outline.Bound; } }
        public override double DistTo(Point2 pt)
        {
            // Text with no strokes, such as empty or all-space text, is measured from its
            // insertion point.
            if (!Plines.Any())
            {
                return pt.DistTo(Pt);
            }
            return Plines.Min(p => p.DistTo(pt));
        }
        public override IEnumerable<Point2> GetOuterPoints() { Compute(); return _outline.Nodes; }
        public override void XForm(Matrix2 m)
        {
            // Height and angle follow what the matrix does to the unit X axis. A matrix that
            // scales by 2 and rotates 90° maps that axis to (0, 2), which doubles mHeight and adds
            // π/2 to mAngle. XScale and Oblique are left unchanged, and the fields are written
            // directly so the final Redraw handles invalidation.
            Pt *= m;
            var v = Vector2.XAxis * m;
            mHeight *= v.Length;
            mAngle += Atan2(v.Y, v.X);
            Redraw();
        }
        public override bool Crossing(Bound2 rect)
        {
            // The bound test comes first as a cheap rejection. After that, the text crosses if its
            // bound lies wholly inside the rectangle or any stroke crosses it.
            if (!Bound.Intersects(rect))
            {
                return false;
            }
            return rect.Contains(Bound) || Plines.Any(a => a.Crossing(rect));
        }


        void Compute()
        {
            if (_plines == null)
            {
                // DYExtra is divided by Height because glyphs are laid out in font units before
                // scaling.
                _plines = Font.GetPlines(Text, Alignment, DYExtra / Height).ToArray();
                var b = new Bound2(_plines);
                // Empty text gets a unit box, so the outline and width are not degenerate; with
                // Height 5 and XScale 1 the width becomes 5.
                if (_plines.Length == 0)
                {
                    b = new Bound2(0, 0, 1, 1);
                }
                _outline = Pline.MakeRectangle(b);
                // The width comes from the untransformed layout, so rotation and oblique do not
                // change it.
                _width = (float)(b.Width * Height * XScale);
                // Points are multiplied on the left (Pt *= m), so the factors apply in order:
                // shear, scale by XScale*Height and Height, rotate, then move to Pt.
                var m = Matrix2.Identity;
                if (!Oblique.IsZero())
                {
                    m *= new Matrix2(1, 0, Tan(Oblique), 1, 0, 0);
                }
                m *= Matrix2.Scaling(XScale * Height, Height);
                if (!Angle.IsZero())
                {
                    m *= Matrix2.Rotation(Angle);
                }
                m *= Matrix2.Translation(Pt.X, Pt.Y);
                _plines.ForEach(a => a.Xform(m).Freeze());
                _outline.Xform(m).Freeze();
            }
        }

        public override void Redraw()
        {
            // Clearing _plines is what makes the next Compute rebuild; the cached _font is kept.
            _plines = null;
            base.Redraw();
        }

        void ChangingVectorFont()
        {
            _font = null;
            Redraw();
        }

        double mAngle;
        double mDYExtra;
        VectorFont _font;
        string mFontname;
        double mHeight;
        float mOblique;
        Point2 mPt;
        string mText;
        float _width;
        Pline[] _plines;
        Pline _outline;
        ETextAlign mAlignment = ETextAlign.BaseLeft;
        [AuDefault(1f)]
        float mXScale = 1f;
    }
}
