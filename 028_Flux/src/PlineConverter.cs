/*
 * Parses a compact path string of letter commands and numbers into a Pline, adding vertices and
 * bulged segments as it reads. Convert loops on GetMode, which returns the next command letter, or
 * repeats the last one when a number follows instead. GetP and GetD then read that command's
 * numbers from the shared cursor. A segment's start point is added when that segment begins or
 * when the path ends. Relative mode, set by 'R', makes later L, H, V, B, A and Q coordinates
 * offsets from the current point.
 */
using System;

namespace Flux
{
    public class PlineConverter
    {
        /// <summary>
        /// Last command letter, upper-cased, kept across calls so that a run of numbers with no
        /// letter repeats it.
        /// </summary>
        char mchMode;
        string mStr;
        /// <summary>
        /// Read position in mStr, shared by GetMode and GetD.
        /// </summary>
        int mn;

        /// <summary>
        /// Resets the cursor and the mode, so numbers before the first letter are read as 'M'
        /// coordinates.
        /// </summary>
        public void Convert(Pline p, string str)
        {
            mStr = str;
            mchMode = 'M';
            mn = 0;

            Point2 cp = new Point2(0, 0);
            bool relative = false;

            while (true)
            {
                var e = GetMode();
                switch (e)
                {
                    // End of text: the pending current point becomes the last vertex of an open
                    // path.
                    case '.':
                        p.Add(cp);
                        return;

                    // Moves the current point without adding a vertex.
                    case 'M':
                        cp = GetP();
                        break;

                    case 'R':
                        // Takes one number: a nonzero value turns relative mode on and zero turns
                        // it off.
                        relative = !GetD().IsZero();
                        break;

                    case 'O':
                        p.IsOuter = true;
                        break;

                    case 'Z':
                        p.Add(cp);
                        p.IsClosed = true;
                        return;

                    // The start point is added before moving, so the end point waits for the next
                    // segment or for the end of the path.
                    case 'L':
                        p.Add(cp);
                        if (relative)
                            cp += (Vector2)GetP();
                        else
                            cp = GetP();
                        break;

                    case 'H':
                        p.Add(cp);
                        if (relative)
                            cp = cp.MoveX(GetD());
                        else
                            cp = cp.WithX(GetD());
                        break;

                    case 'V':
                        p.Add(cp);
                        if (relative)
                            cp = cp.MoveY(GetD());
                        else
                            cp = cp.WithY(GetD());
                        break;

                    case 'B':
                        Point2 cb;
                        if (relative)
                            cb = cp + (Vector2)GetP();
                        else
                            cb = GetP();
                        // The number counts quarter turns: 1 gives π/2, and the bulge passed on is
                        // tan(π/8) ≈ 0.414.
                        var ang = GetD() * Math.PI / 2;
                        p.AddB(cp, cb, Math.Tan(ang / 4));
                        cp = cb;
                        break;

                    // Reads the end point, the radius, then two flags that count as true above
                    // 0.5. 'A' gives big-arc before sweep and 'Q' gives them the other way round,
                    // which the swap undoes.
                    case 'A':
                    case 'Q':
                        if (relative)
                            cb = cp + (Vector2)GetP();
                        else
                            cb = GetP();
                        var radius = GetD();
                        var big  = GetD() > .5;
                        var sweepCCW = GetD() > .5;
                        if (e == 'Q')
                            (sweepCCW, big) = (big, sweepCCW);
                        // Included angle from chord and radius: chord 2 and radius 1 give
                        // 2·asin(1) = π, so the bulge is tan(π/4) = 1 before its sign is set.
                        var ang1 = Geo.Asin(cp.DistTo(cb) / (2 * radius)) * 2;
                        // The big arc takes the complement of the small one.
                        if (big) ang1 = 2 * Math.PI - ang1;
                        var bulge = Math.Tan(ang1 / 4);
                        // A clockwise sweep is carried as a negative bulge.
                        if (!sweepCCW)
                            bulge = -bulge;
                        p.AddB(cp, cb, bulge);
                        cp = cb;
                        break;

                    // Reads a point and one number, ignores relative mode, closes the path and
                    // ends parsing.
                    case 'C':
                        cb = GetP();
                        var dia = GetD();
                        Point2 cb2 = new Point2(cb.X + dia, cb.Y);
                        p.Add(cb2, cb, true);
                        p.IsClosed = true;
                        return;

                    // Any other command letter throws.
                    default:
                        throw new NotImplementedException();
                }
            }
        }


        /// <summary>
        /// Skips spaces and commas. A letter is consumed and becomes the new mode, while any other
        /// character is left for GetD and the previous mode is returned.
        /// </summary>
        char GetMode()
        {
            while (mn < mStr.Length)
            {
                var ch = mStr[mn++];
                if (char.IsWhiteSpace( ch) || ch == ',')
                    continue;
                if ( char.IsLetter( ch))
                {
                    return mchMode = char.ToUpper(ch);
                }
                else
                {
                    mn--;
                    return mchMode;
                }
            }
            // '.' tells Convert that the text is used up.
            return '.';
        }

        Point2 GetP()
        {
            var x = GetD();
            var y = GetD();
            return new Point2(x, y);
        }

        /// <summary>
        /// Skips separators, then takes characters up to whitespace, a comma or a letter, letting E
        /// and e through so that exponents such as 1e-3 stay part of the number.
        /// </summary>
        double GetD()
        {
            while (mn < mStr.Length && (char.IsWhiteSpace( mStr[mn]) || mStr[mn] == ','))
            {
                mn++;
            }
            var sn = mn;
            while (mn < mStr.Length)
            {
                var ch = mStr[mn++];
                if (char.IsWhiteSpace( ch))
                {
                    mn--;
                    break;
                }
                if (ch == ',')
                {
                    mn--;
                    break;
                }
                // The letter is left unread so that GetMode sees it as the next command.
                if (char.IsLetter( ch) && ch != 'E' && ch != 'e')
                {
                    mn--;
                    break;
                }
            }
            return mStr[sn..mn].ToDouble();
        }
    }
}
