/*
 * Holds a piece kind and named float arguments (W1, W2, H, A, R, TH), and turns ear kinds into
 * catalog entries with a drawn shoulder outline. Piece handles only LeftEar and RightEar and
 * throws NotSupportedException for any other kind. A missing argument key throws when read.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
    public class FBParamPiece
    {
        BTool.EPiece mKind;

        Dictionary<string,float> mArgs=new Dictionary<string, float>();

        [Used]
        FBParamPiece()
        {
        }

        public FBParamPiece(BTool.EPiece kind)
        {
            mKind = kind;
        }

        public BTool.EPiece Kind
        {
            get { return mKind; }
        }

        public Dictionary<string, float> Args
        {
            get { return mArgs; }
            set { mArgs = value; }
        }

        /// <summary>
        /// Builds a new CatalogPiece on every read. A left ear's profile is shifted up by TH, while
        /// a right ear's is only mirrored horizontally.
        /// </summary>
        public BTool.CatalogPiece Piece
        {
            get
            {
                BTool.CatalogPiece piece = new BTool.CatalogPiece();
                switch(Kind)
                {
                    case BTool.EPiece.LeftEar:
                    case BTool.EPiece.RightEar:
                        piece.InsertLength = (float)W2;
                        Matrix2 m1 = Kind == BTool.EPiece.LeftEar ? Matrix2.Translation(0,TH) : Matrix2.HMirror;
                        piece.Shapes = new[] {MakeShoulderProfile().Xform(m1)};

                        piece.Length = (float) (W1);
                        piece.Qty = 1;
                        piece.Kind = Kind;
                        break;
                    default:
                        throw new NotSupportedException();
                        
                }
                return piece;
            }
        }

        /// <summary>
        /// Each argument uses the dictionary indexer, so an absent key throws KeyNotFoundException.
        /// </summary>
        double W1 {
            get { return Args["W1"]; }
        }

        double W2
        {
            get { return Args["W2"]; }
        }

        double H
        {
            get { return Args["H"]; }
        }

        double A
        {
            get { return Args["A"]; }
        }

        double R
        {
            get { return Args["R"]; }
        }

        double TH
        {
            get { return Args["TH"]; }
        }

        /// <summary>
        /// Traces a closed outline: the base runs from (-W1, 0) to the origin, up to TH, across,
        /// down a fillet of radius R, then a slanted edge back to (-W1, H). p4 moves (W1 -
        /// W2)/cos(A) at angle A from p3, so it lands at x = -W2. The fillet's tangent distance is
        /// R·tan((90 - A)/2).
        /// </summary>
        public Pline MakeShoulderProfile()
        {
            double va2 = (90 - A)/2*Math.PI/180;
            Point2 p1 = new Point2(0, 0);
            Point2 p2 = new Point2(-W1, p1.Y);
            Point2 p3 = new Point2(p2.X, p2.Y + H);
            double d = A*Math.PI/180;
            Point2 p4 = p3.RadialMove((W1 - W2)/Math.Cos(d), d);
            double vr1 = R * Math.Tan(va2);
            Point2 p5 = p4.RadialMove( -vr1,d);
            Point2 p6= new Point2(p4.X, p4.Y + vr1);
            Point2 p7 = new Point2(p6.X - R, p6.Y);
            Point2 p8 = new Point2(0, TH);
            Point2 p9 = new Point2(p6.X, p8.Y);
            Pline pp = new Pline();
            pp.AddM(p2, p1, p8, p9);
            pp.Add(p6, p7, false);
            pp.AddM(p5, p3);
            pp.IsClosed = true;
            return pp;
        }
    }
}
