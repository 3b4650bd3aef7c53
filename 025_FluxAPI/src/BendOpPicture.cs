/*
 * Draws a picture of one bend operation for a report. MakePropertySet supplies the property object
 * that the caller passes back into Render. Render casts it to BendOpPictureProps, so any other
 * object there throws. It then turns the picture bound and DPI into a pixel size, picks the bend
 * position, maps the property flags to view options and draws the resulting figure into the bound.
 */
using System;
using Flux;

namespace Flux.API
{
 /// <summary>
    /// hack for getting pictures piped in.
    /// </summary>
    class BendOpPicture:IPictureSource
     {
         BendOp mOp;

         public BendOpPicture(BendOp op)
         {
             mOp=op;
         }
         public RIPicture.ERender Flags
         {
             get { return RIPicture.ERender.Auto; }
         }

         public object MakePropertySet()
         {
             return new BendOpPictureProps();
         }

         public void Render(IPageDevice dev,RIPicture pic,object props)
         {
             BendOpPictureProps P=(BendOpPictureProps)props;
             // DPI is held to 72..576 and the bound is scaled by DPI/72; for example, a bound 144
             // wide at 150 DPI gives W = 300.
             int DPI=((int)pic.Settings.DPI).Clamp(72,576);
             int W=(int)(pic.Bound.Width*DPI/72.0);
             int H = (int)(pic.Bound.Height * DPI / 72.0);

             double Lie=P.Lie;
             // With more than one bump step, the position comes from the step instead of the Lie
             // property; index 2 of 4 gives 0.5.
             if(mOp.ActualBumpSteps>1)
                 Lie=(mOp.BumpIndex/(double)mOp.ActualBumpSteps);

              BendTech.EView Options=BendTech.EView.Default;
             if (!P.Tools)
                 Options |= BendTech.EView.NoPunch | BendTech.EView.NoDie;
             if (!P.Gauges)
                 Options |= BendTech.EView.NoBG;
             if (P.DieRail)
                 Options |= BendTech.EView.DieRail;
             if (P.PunchRam)
                 Options |= BendTech.EView.PunchRam;
             if (P.Robot)
                 Options |= BendTech.EView.Robot;
             if (P.Gripper)
                 Options |= BendTech.EView.Grippers;
             if (P.RegripStns)
                 Options |= BendTech.EView.RegripStns;
             if (P.Components)
                 Options |= BendTech.EView.CellComponents;
             if (P.Pallets)
                 Options |= BendTech.EView.Pallets;
			 if (P.BendAids)
				 Options |= BendTech.EView.BendAids;

          // The image is made at twice the computed pixel size, then drawn into the bound.
          var Fig=mOp.GetImage(W*2,H*2,Lie,new Color32(pic.Settings.BgrdColor),P.XRot,P.ZRot,Options);
           dev.DrawFigure(Fig.Q,pic.Bound);
         }

         public override string ToString()
         {
             return $@"BendOp #{mOp.Index+1}";
         }
     }
}
