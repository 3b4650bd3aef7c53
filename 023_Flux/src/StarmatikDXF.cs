/*
 * Converts a sheet-metal drawing into a new drawing with three fixed layers for outlines, holes
 * and bend lines, with BEND annotation text for a press brake. Closed polylines are copied and
 * bend lines are split into single segments. Each segment gets a sequence number and a table
 * position, from a running count or from the bend technology's operations when one is present.
 * Segments that share a sequence number are then given P and S suffixes and one common position.
 * Finally each segment is drawn with its text, and material and thickness notes are placed below
 * the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Each instance fills its own output drawing, so the static Convert creates a fresh one per
    /// call and the private constructor leaves no other way to run ConvertImp.
    /// </summary>
    public sealed class StarmatikDXF
    {
        private readonly Drawing2 mA;
        private readonly Drawing2 mB = new();

        private StarmatikDXF( Drawing2 dwg ) => mA = dwg;

        //----

        private Drawing2 ConvertImp()
        {
            // Clearing first keeps the three layers at indices 0, 1 and 2, which the code below
            // uses by index.
            mB.Layers.Clear();
            mB.Layers.Add( new Layer2( "0", Color32.White, 0 ) );
            mB.Layers.Add( new Layer2( "Hole", Color32.DarkGreen, 0 ) );
            mB.Layers.Add( new Layer2( "Bend", Color32.DarkRed, 0 ) );

            var bt = mA.Owner?.BendTech;

            int bendseq = 0;
            List<E2Bendline> bends = new();
            var bendpos = new Dictionary<E2Bendline,double>();
            // Stays 3000 until a bend technology exists; from then on it is the machine's table
            // length.
            double bendlength = 3000;
            var prebend = new Dictionary<int,(int seqno,double preangle,double prededuct)>();

            //----
            foreach( var e2 in mA.Entities )
            {
                if( e2 is E2Pline e2p )
                {
                    var pl = e2p.Pline;
                    // Open polylines are dropped; only closed outlines and holes reach the output.
                    if( !pl.IsOpen )
                    {
                        mB.Entities.Add( new E2Pline(pl.Clone())
                        {
                            Layer = pl.IsOuter ? mB.Layers[0] : mB.Layers[1],
                        });
                    }
                }
                else
                if( e2 is E2Bendline e2b )
                {
                    // Pts holds segments as consecutive pairs, so points 0 and 1 become one bend
                    // line, points 2 and 3 the next, and so on.
                    for( int i=0; i<e2b.Pts.Length; i+=2 )
                    {
                        var bl = e2b.WithPts(new Point2[]{ e2b.Pts[i], e2b.Pts[i+1] } );

                        // Centers the segment on the table: with bendlength 3000 and a 1000-long
                        // segment the position is 1500 - 500 = 1000.
                        bendpos[bl] = bendlength/2 - bl.Pts[0].DistTo(bl.Pts[1])/2;
                        bl.SeqDisplay = new(){ SeqNo = ++bendseq };

                        //--- bend op from tech
                        if( bt != null )
                        {
                            bendlength = bt.BMachine.TableLength;

                            var ibop = bt.Ops.IndexOf( a => a.Flexes.Contains(e2b.PairedFlex) );
                            if( ibop != -1 )
                            {
                                //--- bend sequence
                                var seqno = ( ibop+1 );
                                bl.SeqDisplay = new() { SeqNo = seqno };

                                //--- prebend
                                var bop = bt.Ops[ibop];
                                if( bop.IsPrebend )
                                {
                                    // Keyed by the op's sequence number, and TryAdd keeps the
                                    // first bend seen. The stored number, the post-bend's number
                                    // plus one, later becomes the sequence shown on that bend's
                                    // main BEND text.
                                    prebend.TryAdd(seqno, (
                                        bop.PostBend.SeqNo+1, 
                                        bl.PrebendAngle, 
                                        bl.Deduction ));
                                }

                                //--- override bend position for paired flex
                                var ef = e2b.PairedFlex;
                                if( ef != null )
                                {
                                    var sh = bop.ZeroPoseSheet[ef];
                                    // Replaces the centered value: a sheet whose bound starts at
                                    // XMin -200 on a 3000 table gives -200 + 1500 = 1300.
                                    bendpos[bl] = sh.Bound.XMin + bendlength/2;
                                }
                            }
                        }

                        bends.Add( bl );
                    }
                }
            }

            // Longer segments come first, so the drawing and text loops work through them from
            // longest to shortest.
            bends = bends.OrderByDescending( ( a ) => a.Pts[0].DistTo(a.Pts[1]) ).ToList();


            void addtxt( string text, Point2 pt2, double angle, ETextAlign align, Layer2 layer)
            {
                mB.Entities.Add( new E2Text( text, pt2, 4, "SIMPLEX", angle, false )
                {
                    Alignment = align,
                    Layer = layer,
                } );
            }

            string bendinfo( int seq, char suffix, double angle, double bendpos, double radius, double kfactor, double deduction, string bendtype )
            {
                //--- BEND 1S A45 X100 R3 K0.4 BD1.128 NORMAL
                //--- BEND 1P A45 X100 R3 K0.4 BD1.128 PASSIVE

                var seqno  = $"{seq}{(suffix is not '\0' ? suffix : "")}";
                // Produces lines like the examples above; X is passed to ToS with 1, the other
                // numbers with 3, and a '\0' suffix is left out.
                var result = $"BEND {seqno} A{DoubleExtensions.ToS( angle.R2D(), 3)} X{DoubleExtensions.ToS( bendpos, 1)} R{DoubleExtensions.ToS( radius, 3)} K{DoubleExtensions.ToS( kfactor, 3)} BD{DoubleExtensions.ToS( deduction, 3)} {bendtype}";
                return result;
            }

            string getbendtype( in E2Bendline bs )
            {
                // The order of checks decides ties: a coined bend that is also pre-bent reports
                // BOTTOM, and a pre-bent hem reports PASSIVE.
                if( bs.IsCoining ) return "BOTTOM";
                if( bs.IsPreBent ) return "PASSIVE";

                if( bs.IsPostBent ) return "UNBENT";
                if( bs.Kind == E2Bendline.EKind.ZBend ) return "OFFSET";

                if( bs.IsHem || bs.Kind == E2Bendline.EKind.FlatBend ) return "FLAT";
                return "NORMAL";
            }

            //--- for each seqno, each P and S part get identical bend location
            var lastseq = bends.Select( a => a.SeqDisplay.SeqNo ).DefaultIfEmpty().Max();
            // DefaultIfEmpty makes lastseq 0 when there are no bends, so the loop is skipped.
            for( int i=1; i<=lastseq; i++ )
            {
                // Runs up to the highest sequence number, running count or op index plus one.
                var bss = bends.Where( a => a.SeqDisplay.SeqNo == i ).OrderBy( a => bendpos[a] ).ToList();
                for( int j=0; j<bss.Count; j++ )
                {
                    bss[j].SeqDisplay = new() { SeqNo = i, Suffix = j==0?'P':'S' };
                    // Example: sequence 2 with positions 400 and 900 becomes 2P at X400 and 2S,
                    // also at X400.
                    bendpos[bss[j]] = bendpos[bss[0]];
                }
            }

            //----
            foreach( var bs in bends )
            {
                var e2p0 = bs.Pts[0];
                var e2p1 = bs.Pts[1];
                mB.Entities.Add( new E2Pline( Pline.MakeLine( e2p0, e2p1 ))
                {
                    Layer = mB.Layers[2],
                });

                //--- prebend
                bool hasprebend = prebend.TryGetValue( bs.SeqDisplay.SeqNo, out var prebendinfo );

                //--- bend info
                var bendinfo0 = bendinfo( hasprebend ? prebendinfo.seqno : bs.SeqDisplay.SeqNo, bs.SeqDisplay.Suffix,
                    bs.Angle, 
                    bendpos[bs], 
                    bs.Radius, 
                    bs.KFactor, 
                    bs.Deduction, 
                    getbendtype( bs ) );

                //--- angle to text along bendline
                var angl = e2p0.AngleTo(e2p1);
                // Keeps the text angle within about ±90 degrees so it never reads upside down; a
                // segment drawn right to left at π turns to 0, and one at -3π/4 turns to π/4.
                if( angl < -Math.PI/2 + 0.0001 ) angl += Math.PI;
                if( angl >  Math.PI/2 + 0.0001 ) angl -= Math.PI;

                if( hasprebend )
                {
                    // With a prebend, this extra text carries the bend's own sequence number with
                    // the prebend angle and deduction, while the main text uses the number stored
                    // in prebend.
                    var bendinfo1 = bendinfo( bs.SeqDisplay.SeqNo, bs.SeqDisplay.Suffix,
                        prebendinfo.preangle, 
                        bendpos[bs], 
                        bs.Radius, 
                        bs.KFactor, 
                        prebendinfo.prededuct, 
                        "PREBEND" );
					addtxt( bendinfo1, (e2p0).Midpoint( e2p1 ), angl, ETextAlign.Bottom, mB.Layers[2] );
                }

				//--- add bendinfo text
				addtxt( bendinfo0, e2p0.Midpoint( e2p1 ), angl, ETextAlign.Bottom, mB.Layers[2] );
            }

            //----
            var matlName = mA.Owner.Info.MatlName;
            // Bound is read after all bend lines and texts are added, so the notes sit below
            // everything drawn so far, at 10 and 18 units under the rounded lowest Y.
            var roundedYMin = mB.Bound.YMin.RoundN();
            var posinfo = Geo.P2( mB.Bound.XMin, roundedYMin );
            addtxt( $"MATERIAL={matlName}", posinfo.Move(0,-10), 0, ETextAlign.BottomLeft, mB.Layers[0] );
            addtxt( $"THICKNESS={mA.Owner.Info.Thickness.ToS(3)}", posinfo.Move(0,-18), 0, ETextAlign.BottomLeft, mB.Layers[0] );

            return mB;
        }

        //----

        public static Drawing2 Convert( Drawing2 dwg )
        => new StarmatikDXF( dwg ).ConvertImp();
    }
}
