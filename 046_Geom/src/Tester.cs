/*
 * Manual test that reads a DXF, marks common lines, post-processes, nudges each result polyline by
 * a random offset, then writes a DXF.
 */
using System;
using System.Runtime.InteropServices;

namespace Geom
{
    [ComVisible (false)]
    public class Tester
    {
        public static void Jiggle(PlineSet set)
        {
            Random rand = new Random();
            foreach (Pline pline in set.Plines)
            {
                // Each offset component is drawn from [0, 3).
                Vector v = new Vector(rand.NextDouble() * 3, rand.NextDouble() * 3);
                pline.Shift(v);
            }
        }

        public void Test()
        {
            CommonLiner cl = new CommonLiner();

            PlineSet ps = new PlineSet();
            ps.LoadDXF ("c:\\test.dxf");
            cl.SetInput(ps);

            // Marking runs after SetInput and before PostProcess, which builds the output set.
            cl.MarkCommon();
            cl.ApproachLength = 6;
            cl.EscapeLength = 3;
            cl.OuterCCW = true;
            cl.HolesCCW = true;

            PlineSet outps = (PlineSet)cl.PostProcess(1);

            Jiggle (outps);
            
            outps.SaveDXF(@"c:\test2.dxf");
        }


    }
}
