/*
 * Builds closed 2D outline polylines for punches, dies, hem dies and holders from the owning
 * tool's dimensions plus named numeric arguments, and splices a mounting profile loaded from a DXF
 * resource into each outline. GetValencyPline collapses many valency values onto a shared key,
 * then loads, freezes and caches that key's polylines in a static dictionary shared by every
 * instance. Build picks a generator by Type, unfreezes the results, mirrors them when Flipped is
 * set, cleans and refreezes them, and writes them to the owner's Shape. Owner, Type and the
 * required Args must all be set before Build is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
  public class BParametric
  {

       /// <summary>
       /// Selects the generator Build uses; PunchHolder and DieHolder both go through MakeHolder,
       /// and only HemDie yields more than one polyline.
       /// </summary>
       public enum EType
       {
           Punch0, Punch1, Punch2, Die, HemDie,PunchHolder, DieHolder
       }

       /// <summary>
       /// Values that share an outline are first rewritten to one key, so a single cached entry and
       /// a single DXF file serve them all; any value not listed keeps its own name as the key.
       /// Only unflipped arrays are cached, so a flipped request mirrors fresh clones on every
       /// call. An unflipped result is the cached array itself, which is why every caller clones
       /// before editing.
       /// </summary>
       public static Pline[] GetValencyPline(EBValency val, bool flipped = false)
       {
           EBValency key = val;
           switch (val)
           {
               case EBValency.PWilaNS:
               case EBValency.PWila: key = EBValency.DWila; break;
               case EBValency.DUKBWB: key = EBValency.DAmadaWB; break;
               case EBValency.DEHT90: key = EBValency.DAmada90; break;
               case EBValency.DAmada1V60: key = EBValency.DAmada60; break;
               case EBValency.HWilsonAmericanRU30:
               case EBValency.HTelnevelBeyelerRU30:
               case EBValency.HEuramAmadaRU30:
               case EBValency.HEuroStampAmadaRU30:
               case EBValency.HEuroStampValdanoRU30:
               case EBValency.HFerrariAmadaRU30:
               case EBValency.HGimecAmadaRU30:
               case EBValency.HMateEuropeanRU30:
               case EBValency.HRolleriAmadaRU30:
               case EBValency.HRolleriBeyelerRU30:
               case EBValency.HRolleriValdanoRU30:
               case EBValency.HBarusAmadaRU30:
               case EBValency.HBarusWilaValdanoRU30:
               case EBValency.HToolPressBeyelerRU30:
               case EBValency.HValdanoEHTRU30:
               case EBValency.HUKBAmadaRU30:
                   key = EBValency.HWilsonWTRU30;
                   break;
               case EBValency.HAmadaRU15:
               case EBValency.HRolleriAmadaRU15:
               case EBValency.HBarusAmadaRU15:
               case EBValency.HBarusWilaValdanoRU15:
               case EBValency.HToolPressBeyelerRU15:
                   key = EBValency.HTelnevelBeyelerRU15;
                   break;
               case EBValency.HAmadaRU20:
               case EBValency.HBarusAmadaRU20:
               case EBValency.HBarusWilaValdanoRU20:
               case EBValency.HValdanoEHTRU20:
                   key = EBValency.HRolleriAmadaRU20;
                   break;
               case EBValency.HWilaAmericanINZU:
               case EBValency.HEuramAmadaINZU:
               case EBValency.HEuroStampAmadaINZU:
               case EBValency.HEuroStampValdanoINZU:
               case EBValency.HFabSupplyINZU:
               case EBValency.HFerrariAmadaINZU:
               case EBValency.HFerrariValdanoINZU:
               case EBValency.HGimecAmadaINZU:
               case EBValency.HGimecBeyelerINZU:
               case EBValency.HGimecColgarINZU:
               case EBValency.HGimecValdanoINZU:
               case EBValency.HMateEuropeanINZU:
               case EBValency.HMateWilaValdanoINZU:
               case EBValency.HRolleriAmadaINZU:
               case EBValency.HRolleriBeyelerINZU:
               case EBValency.HRolleriValdanoINZU:
               case EBValency.HTechnoStampAmadaINZU:
               case EBValency.HTechnoStampBeyelerINZU:
               case EBValency.HTechnoStampValdanoINZU:
               case EBValency.HBarusAmadaINZU:
               case EBValency.HValdanoEHTINZU:
               case EBValency.HUKBAmadaINZU:
               case EBValency.HUKBTelnevelINZU:
               case EBValency.HUKBWilaINZU:
               case EBValency.HUKBEHTINZU:
               case EBValency.HUKBLVDINZU:
               case EBValency.HUKBValdanoINZU:
               case EBValency.HUKBWeinbrennerINZU:

                   key = EBValency.HWilaINZU;
                   break;
               case EBValency.HWilaAmericanRU:
               case EBValency.HAmadaRU:
               case EBValency.HEuramAmadaRU:
               case EBValency.HEuroStampAmadaRU:
               case EBValency.HEuroStampBeyelerRU:
               case EBValency.HEuroStampValdanoRU:
               case EBValency.HFabSupplyRU:
               case EBValency.HFerrariAmadaRU:
               case EBValency.HFerrariBeyelerRU:
               case EBValency.HFerrariValdanoRU:
               case EBValency.HGimecAmadaRU:
               case EBValency.HGimecBeyelerRU:
               case EBValency.HGimecColgarRU:
               case EBValency.HGimecValdanoRU:
               case EBValency.HMateEuropeanRU:
               case EBValency.HMateWilaValdanoRU:
               case EBValency.HRolleriAmadaRU:
               case EBValency.HRolleriColgarRU:
               case EBValency.HRolleriGaspariniRU:
               case EBValency.HRolleriValdanoRU:
               case EBValency.HTechnoStampAmadaRU:
               case EBValency.HTechnoStampBeyelerRU:
               case EBValency.HTechnoStampValdanoRU:
               case EBValency.HBarusAmadaRU:
               case EBValency.HUKBAmadaRU:
               case EBValency.HUKBTelnevelRU:
               case EBValency.HUKBWilaRU:
               case EBValency.HUKBEHTRU:
               case EBValency.HUKBLVDRU:
               case EBValency.HUKBValdanoRU:
               case EBValency.HUKBWeinbrennerRU:

                   key = EBValency.HWilaRU;
                   break;
               case EBValency.SWilaAmericanINZL:
               case EBValency.SEuramAmadaINZL:
               case EBValency.SEuroStampAmadaINZL:
               case EBValency.SEuroStampValdanoINZL:
               case EBValency.SFabSupplyINZL:
               case EBValency.SFerrariAmadaINZL:
               case EBValency.SFerrariValdanoINZL:
               case EBValency.SGimecAmadaINZL:
               case EBValency.SGimecBeyelerINZL:
               case EBValency.SGimecColgarINZL:
               case EBValency.SGimecValdanoINZL:
               case EBValency.SMateEuropeanINZL:
               case EBValency.SMateWilaValdanoINZL:
               case EBValency.SRolleriAmadaINZL:
               case EBValency.SRolleriBeyelerINZL:
               case EBValency.SRolleriValdanoINZL:
               case EBValency.STechnoStampAmadaINZL:
               case EBValency.STechnoStampBeyelerINZL:
               case EBValency.STechnoStampValdanoINZL:
               case EBValency.SValdanoEHTINZL:
               case EBValency.SUKBAmadaINZL:
               case EBValency.SUKBTelnevelINZL:
               case EBValency.SUKBWilaINZL:
               case EBValency.SUKBEHTINZL:
               case EBValency.SUKBLVDINZL:
               case EBValency.SUKBValdanoINZL:
               case EBValency.SUKBWeinbrennerINZL:
                   key = EBValency.SWilaINZL;
                   break;
               case EBValency.DAmadaQuickMount:
               case EBValency.HTechnoStampAmadaINBU:
               case EBValency.HTechnoStampBeyelerINBU:
               case EBValency.HTechnoStampValdanoINBU:
               case EBValency.HEuroStampValdanoINBU:
               case EBValency.HFerrariAmadaINBU:
               case EBValency.HMateWilaValdanoINBU:
               case EBValency.HRolleriAmadaINBU:
               case EBValency.HValdanoEHTINBU:
               case EBValency.HUKBAmadaINBU:
               case EBValency.HUKTelnevelINBU:
               case EBValency.HUKBWilaINBU:
               case EBValency.HUKBEHTINBU:
               case EBValency.HUKBLVDINBU:
               case EBValency.HUKBValdanoINBU:
               case EBValency.HUKBWeinbrennerINBU:
                   key = EBValency.DAmadaF;
                   break;
           }
           Pline[] arr;
           // On a cache miss the resource path is built from the key's name; a null stream caches
           // an empty array, so that key is not opened again.
           if (!sVPline.TryGetValue(key, out arr))
           {
               using (Stream stm = BA.OpenRead($"wad:core/bend/Valency/{key}.dxf"))
               {
                   if (stm != null)
                   {
                       var drawing = new DXFReader(stm, null).Load();

                       // Only E2Pline entities are kept, and each is cloned and frozen before it
                       // enters the shared cache.
                       arr = drawing.Entities.OfType<E2Pline>().Select(a => a.Pline.Clone().Freeze()).ToArray();

                   }
                   else
                   {
                       arr = Array.Empty<Pline>();
                   }
               }
               sVPline[key] = arr;
           }
           if (flipped)
           {
               // Mirroring works on clones, so the cached entries stay in their unflipped
               // orientation.
               arr = arr.Select(a => a.Clone().Xform(Matrix2.HMirror).Freeze()).ToArray();
           }
           return arr;
       }

       /// <summary>
       /// True only for the four punch valencies listed; every other value, including the other
       /// P-values, gives false.
       /// </summary>
       public static bool IsShoulderValency(EBValency val)
       {
           return val == EBValency.PAmada || val == EBValency.PValdano || val == EBValency.PAmerican ||val == EBValency.PBayelerEuro;
       }

       /// <summary>
       /// Generators return unfrozen-or-frozen plines built from clones; Build unfreezes them so
       /// Xform and Cleanup can edit them in place, then freezes them again. It also replaces the
       /// owner's Shape as a side effect.
       /// </summary>
       public Pline[] Build()
       {
           Pline[] lines=null;
           switch(mType)
           {
               case EType.Punch0:
                   lines = new[] {
                       MakePunch0()
                   };
                   break;
               case EType.Punch1:
                   lines=new[] {
                       MakePunch1()
                   };
                   break;
               case EType.Punch2:
                   lines = new[] {
                       MakePunch2()
                   };
                   break;
               case EType.Die:
                   lines = new[] {
                       MakeDie()
                   };
                   break;
               case EType.PunchHolder:
               case EType.DieHolder:
                   lines = new[] {
                       MakeHolder()
                   };
                   break;
               case EType.HemDie:
                   lines = MakeHemDie();
                   break;
           }
           lines.ForEach(a => a.Unfreeze());
           if (Flipped)
           {
               lines = lines.Select(a => a.Xform(Matrix2.HMirror)).ToArray();
           }
           lines.ForEach(a => a.Cleanup(true, 0).Freeze());
           mTool.Shape = lines;
           return lines;

       }

       /// <summary>
       /// L1 to L11 use the dictionary indexer, so a missing key throws KeyNotFoundException; the
       /// stored float widens to double.
       /// </summary>
       double L1 { get { return Args["L1"]; } }

       double L2 { get { return Args["L2"]; } }

       double L3 { get { return Args["L3"]; } }

       double L4 { get { return Args["L4"]; } }

       double L5 { get { return Args["L5"]; } }

       double L6 { get { return Args["L6"]; } }

       double L7 { get { return Args["L7"]; } }

       double L8 { get { return Args["L8"]; } }

       double L9 { get { return Args["L9"]; } }

       double L10 { get { return Args["L10"]; } }

       double L11 { get { return Args["L11"]; } }

       /// <summary>
       /// L12 and L13 are optional and pass NaN as the fallback; MakePunch2 enables its extra form
       /// only when both are set.
       /// </summary>
       double L12 { get { return Args.SafeGet("L12", float.NaN); } }

       double L13 { get { return Args.SafeGet("L13", float.NaN); } }

       /// <summary>
       /// Only an exact stored value of 1 counts as flipped; any other value, or no entry, means
       /// unflipped.
       /// </summary>
       bool Flipped { get { return Args.SafeGet("Flipped", 0f) == 1f; } }

       /// <summary>
       /// Requires the owner to be a BAdapter. The bottom profile is oriented left-to-right and the
       /// top profile right-to-left, so the path runs bottom profile, right wall at x = L2, top
       /// profile, left wall at x = -L1, and back. An upper holder moves the bottom profile down by
       /// Height; a lower one moves the top profile up by Height.
       /// </summary>
       Pline MakeHolder()
       {
           var an = mTool as BAdapter;
           bool isUpper = an.IsUpper;
           var bottomPline = GetValencyPline(mTool.BottomValency, Flipped).Select(a => a.Clone()).First();
           if(bottomPline.P1.X>bottomPline.P2.X)bottomPline = bottomPline.Reverse();
           var topPline = GetValencyPline(mTool.TopValency, Flipped).Select(a => a.Clone()).First();
           if (isUpper)
           {
               bottomPline.Xform(Matrix2.Translation(0, -mTool.Height));
           }
           else
           {
               topPline.Xform(Matrix2.Translation(0, mTool.Height));
           }
           if(topPline.P1.X<topPline.P2.X)topPline = topPline.Reverse();
           // Right wall: from the bottom profile's end across to x = L2, up to the top profile's
           // starting Y, then in to that start point.
           bottomPline.Add(new Point2(L2, bottomPline.P2.Y)).Add(new Point2(L2, topPline.P1.Y)).Add(topPline.P1);
           bottomPline.Append(topPline, 1e-6);
           // Left wall: out to x = -L1 at the top profile's end height, then down to the bottom
           // profile's starting Y, where closing the pline finishes the outline.
           bottomPline.Add(new Point2(-L1, topPline.P2.Y)).Add(new Point2(-L1, bottomPline.P1.Y));
           bottomPline.IsClosed = true;
           return bottomPline;
       }

       /// <summary>
       /// Requires the owner to be a BDie. The outline runs down the left side from (-L1, vh)
       /// through (-L1, vh - L8) and (-L3, L5) to the base, along the mounting profile, and up the
       /// right side through (L4, L6) and (L2, vh - L9) to (L2, vh). It then cuts a V opening of
       /// width VWidth with fillets of Radius on both shoulders.
       /// </summary>
       Pline MakeDie()
       {
           var d = mTool as BDie;
          
           double va = d.Angle;
           double vh = d.Height;
           double vw = d.VWidth;
           double vr = d.Radius;

           var bottomPline = GetValencyPline(mTool.BottomValency, Flipped).Select(pline=>pline.Clone()).First();
           if(bottomPline.P1.X>bottomPline.P2.X)bottomPline = bottomPline.Reverse();

           double yBase = bottomPline.P1.Y;
           var p1 = Geo.P2(-L3, yBase);
           var p2 = Geo.P2(L4, yBase);
           var p3 = Geo.P2(p2.X, L6);
           var p5 = new Point2(L2, vh - L9);
           var p6 = new Point2(L2, vh);
           var p7 = new Point2(p1.X, L5);
           var p9 = new Point2(-L1, vh - L8);
           var p10 = new Point2(-L1, vh);

           // vra is half the V angle in radians and vd is half its complement. A fillet's tangent
           // point on the top face lies vr·tan(vd) beyond the V edge. For example, va = 90, vw =
           // 12 and vr = 1 give vd = 22.5°, so p11.X ≈ 6 + 0.414 = 6.414.
           double vra = va / 2d * Math.PI / 180d;
           double vd=(Math.PI / 2d - vra) / 2d;
           var p11 = new Point2(vw / 2+vr* Math.Tan(vd), vh);
           var p12 = new Point2(p11.X, p11.Y - vr);
           // p12 lies vr below p11, and p13 is vr from p12, so p12 is the centre of the fillet arc
           // and p13 is its tangent point on the flank.
           var p13 = p12.RadialMove(vr, Geo.HalfPI + 2 * vd);

           var p14 = new Point2(-vw / 2 - vr * Math.Tan(vd), vh);
           var p15 = new Point2(p14.X, p14.Y - vr);
           var p16 = p15.RadialMove(vr, Geo.HalfPI - 2 * vd);
           
           // vch is the V depth. When L7 is NaN, below 0.1 or above vh - 5, it becomes vh - 5. It
           // is then capped at vw/2/tan(vra), the depth at which the two flanks meet. With vh =
           // 50, vw = 12, va = 90 and no L7, it goes 45 → 6.
           double vch = L7;
           if (double.IsNaN(vch) ||vch<0.1|| vch > vh - 5 )
           {
               vch = vh - 5;
           }
           if ( vch > vw / 2 / Math.Tan(vra))
           {
               vch = vw / 2 / Math.Tan(vra);
           }
           var vPoint2 = new Point2(vw / 2, vh);
           // Moving vch/cos(vra) along a flank drops exactly vch in Y and shifts vch·tan(vra)
           // toward the centre. At the cap, both flank points reach x = 0.
           var p17 = vPoint2.RadialMove((vch/Math.Cos(vra)), -Geo.HalfPI - vra);

           var p20 = new Point2(-vw / 2,vh);
           var p21 = p20.RadialMove((vch / Math.Cos(vra)), -Geo.HalfPI + vra);

           var pp = new Pline();
           pp.AddM(p10, p9, p7, p1);
           pp.Append(bottomPline, 1e-6);
           pp.AddM(p2, p3, p5, p6);
           pp.Add(p11, p12, true);
           pp.AddM(p13, p17);
           // When the depth is capped, p17 and p21 coincide and p21 is skipped, giving a sharp V;
           // otherwise p17–p21 forms a flat bottom.
           if(p17.DistTo(p21)>0.01)
               pp.Add(p21);
           pp.Add(p16, p15, true);
           pp.Add(p14);
           pp.IsClosed = true;
           return pp;

       }

      

       /// <summary>
       /// Requires a BPunch owner. The tip sits at (0, -vh) under an arc of radius vr centred at
       /// p1. p3 and p4 are that arc's tangent points, offset by ±vra from the same fixed angle.
       /// </summary>
       Pline MakePunch0()
       {
           var p=mTool as BPunch;
           var topPline = GetValencyPline(mTool.TopValency, Flipped).Select(pline => pline.Clone()).First();
           if (topPline.P1.X < topPline.P2.X) topPline = topPline.Reverse();
           // The walls stop at y = -vh0, which is the profile's lowest Y rounded to two decimals,
           // so they meet the appended top profile.
           var vh0 = -topPline.Bound.YMin.Round(2);
           
           double vra = (180 - p.Angle)/2 * Math.PI / 180d;
           double vh = mTool.Height;
           double vr = p.Radius;
           Point2 p1 = new Point2(0, -vh + vr);
           Point2 p2 = new Point2(0, -vh);
           var p3 = p1.RadialMove(vr, 4.71238898038469 - vra);
           var p4 = p1.RadialMove(vr, 4.71238898038469 + vra);
          
           double va = p.Angle;
           double vb = (90d - va / 2d).D2R();
           double vc = (va / 2d).D2R();
           // vo and vp are the rise and half-width of the tangent point above the tip, and vq is
           // the further rise at which the flanks reach half-width L8/2. For example, va = 90, vr
           // = 1 and L8 = 20 give vo ≈ 0.293, vp ≈ 0.707, vq ≈ 9.293 and vy ≈ 9.586.
           double vo = vr * (1d - Math.Cos(vb));
           double vp = vr * Math.Sin(vb);
           double vq = (L8 / 2d - vp) / Math.Tan(vc);
           double vy = vo + vq;

           // The body steps up from width L8: L2 up on the right, in to x = P6.X + L7, up to the
           // top; on the left, L3 above P9 at P6.X, then to x = P9.X - L6 after L4 more, then up
           // to the top.
           var P6 = new Point2(-L8 / 2d, p2.Y + vy);
           var P7 = new Point2(L8 / 2d, p2.Y + vy);
           var P8 = new Point2(P7.X, P7.Y + L2);
           var P9 = new Point2(P6.X + L7, P8.Y);
           var P10 = new Point2(P6.X, P9.Y + L3);
           var P11 = new Point2(P9.X - L6, P10.Y + L4);
           var P12 = new Point2(P11.X, 0 - vh0);
           var P13 = new Point2(P9.X, 0 - vh0);

           var pp = new Pline();
           pp.Add(p3, p1, true);
           pp.AddM(p4, P7, P8, P9, P13);
           pp.Append(topPline, 1e-6);
           pp.AddM(P12, P11, P10, P6);
           pp.IsClosed = true;
           return pp;
       }
       /// <summary>
       /// Extends the left flank until it is L1 above the tip (vm is the rise from p3, vn =
       /// vm·tan(va/2) its horizontal run). The right flank continues until x = P7.X + L8, with its
       /// rise recomputed from that run.
       /// </summary>
       Pline MakePunch1()
       {
           var p = mTool as BPunch;
           var topPline = GetValencyPline(mTool.TopValency, Flipped).Select(pline => pline.Clone()).First();
           if (topPline.P1.X < topPline.P2.X) topPline = topPline.Reverse();
           var vh0 = -topPline.Bound.YMin.Round(2);

           double vra = (180 - p.Angle) / 2 * Math.PI / 180d;
           double vh = mTool.Height;
           double vr = p.Radius;
           Point2 p1 = new Point2(0, -vh + vr);
           Point2 p2 = new Point2(0, -vh);
           var p3 = p1.RadialMove(vr, 4.71238898038469 - vra);
           var p4 = p1.RadialMove(vr, 4.71238898038469 + vra);

           double va = p.Angle;
           double vw = L8;
           double vm = L1 + p2.Y - p3.Y;
           double vn = vm * (Math.Tan(va / 2.0 * Math.PI / 180d));

           var P6 = new Point2(p3.X - vn, p3.Y + vm);
           var P7 = new Point2(P6.X + L7, P6.Y + L2);
           var P8 = new Point2(P7.X, P7.Y + L3);
           vn = P7.X + vw - p4.X;
           vm = vn / (Math.Tan(va / 2.0 * Math.PI / 180d));
           var p9 = new Point2(p4.X + vn, p4.Y + vm);
           var P10 = new Point2(p9.X, 0-vh0);

           var P11 = new Point2(P10.X - L6, P8.Y + L4);
           var P12 = new Point2(P11.X, 0-vh0);

           var pp = new Pline();
           pp.Add(p3, p1, true);
           pp.AddM(p4, p9, P10);
           pp.Append(topPline, 1e-6);
           pp.AddM(P12, P11, P8, P7, P6);
           pp.IsClosed = true;
           return pp;
       }

       /// <summary>
       /// Shares MakePunch1's left side, but the left wall then offsets by L9 before rising to the
       /// profile. When both L12 and L13 exist, the right flank stops L12 above the tip at p12 and
       /// a straight edge runs to (P7.X + L8, p12.Y + L13). Otherwise the flank runs straight to x
       /// = P7.X + L8. Either way, the side then rises L10 and moves to x = P9.X + L6, L11 higher.
       /// </summary>
       Pline MakePunch2()
       {
           var p = mTool as BPunch;
           var topPline = GetValencyPline(mTool.TopValency, Flipped).Select(pline => pline.Clone()).First();
           if (topPline.P1.X < topPline.P2.X) topPline = topPline.Reverse();
           var vh0 = -topPline.Bound.YMin.Round(2);

           double vra = (180 - p.Angle) / 2 * Math.PI / 180d;
           double vh = mTool.Height;
           double vr = p.Radius;
           Point2 p1 = new Point2(0, -vh + vr);
           Point2 p2 = new Point2(0, -vh);
           var p3 = p1.RadialMove(vr, 4.71238898038469 - vra);
           var p4 = p1.RadialMove(vr, 4.71238898038469 + vra);


           double va = p.Angle;
           double vw = L8;
           double vm = L1 + p2.Y - p3.Y;
           double vn = vm * (Math.Tan(va / 2.0 * Math.PI / 180d));

           var P6 = new Point2(p3.X - vn, p3.Y + vm);
           var P7 = new Point2(P6.X + L7, P6.Y + L2);
           var P8 = new Point2(P7.X, P7.Y + L3);

           var P9 = new Point2(P8.X - L9, P8.Y + L4);
           var P10 = new Point2(P9.X, 0 - vh0);
           var P11 = new Point2(P10.X + L6, 0 - vh0);

           var p12 = new Point2(0, 0);
           Point2 p13;

           bool bHasForm = !L12.IsNaN() && !L13.IsNaN();

           if (bHasForm)
           {
               vm = L12 + p2.Y - p4.Y;
               vn = vm * (Math.Tan(va / 2.0 * Math.PI / 180d));

               p12 = new Point2(p4.X + vn, p4.Y + vm);
               p13 = new Point2(P7.X + vw, p12.Y + L13);
           }
           else
           {
               vn = P7.X + vw - p4.X;
               vm = vn / (Math.Tan(va / 2.0 * Math.PI / 180d));
               p13 = new Point2(p4.X + vn, p4.Y + vm);
           }
           var p14 = new Point2(p13.X, p13.Y + L10);
           var P15 = new Point2(P9.X + L6, p14.Y + L11);
           

           var pp = new Pline();
           pp.Add(p3, p1, true);
           if (bHasForm)
           {
               pp.AddM(p4, p12, p13);
           }
           else
           {
               pp.Add(p4).Add(p13);
           }
           pp.AddM(p14, P15, P11);
           pp.Append(topPline,1e-6);
           pp.AddM(P10, P9, P8, P7, P6);
           pp.IsClosed = true;
           return pp;
       }

       /// <summary>
       /// Returns two closed outlines. pp0 is a base block with a slot of half-width L5 running
       /// from y = L6 down to L6 - L8 - 10. pp1 is the V-opening top, built exactly as in MakeDie
       /// (keep the two in step), with a tongue that drops into the slot.
       /// </summary>
       Pline[] MakeHemDie()
       {
           var d = mTool as BDie;

           double va = d.Angle;
           double vh = d.Height;
           double vw = d.VWidth;
           double vr = d.Radius;

           var bottomPline = GetValencyPline(mTool.BottomValency, Flipped).Select(pline => pline.Clone()).First();
           if (bottomPline.P1.X > bottomPline.P2.X) bottomPline = bottomPline.Reverse();

           double yBase = bottomPline.P1.Y;
           var p1 = Geo.P2(-L3, yBase);
           var p2 = Geo.P2(L4, yBase);
           var p3 = Geo.P2(p2.X, L6);
           var p4 = new Point2(L5, L6);
           var p5 = new Point2(L5, L6 - L8 - 10);
           var p6 = new Point2(-L5, p5.Y);
           var p7 = new Point2(-L5, L6);
           var p8 = new Point2(-L3, L6);
           var pp0 = new Pline();
           pp0.AddM(p6, p7, p8, p1);
           pp0.Append(bottomPline, 1e-6);
           pp0.AddM(p2, p3, p4, p5);
           pp0.IsClosed = true;

           double vra = va / 2d * Math.PI / 180d;
           double vd = (Math.PI / 2d - vra) / 2d;
           var p11 = new Point2(vw / 2 + vr * Math.Tan(vd), vh);
           var p12 = new Point2(p11.X, p11.Y - vr);
           var p13 = p12.RadialMove(vr, Geo.HalfPI + 2 * vd);

           var p14 = new Point2(-vw / 2 - vr * Math.Tan(vd), vh);
           var p15 = new Point2(p14.X, p14.Y - vr);
           var p16 = p15.RadialMove(vr, Geo.HalfPI - 2 * vd);

           double vch = L7;
           if (double.IsNaN(vch) || vch < 0.1 || vch > vh - 5)
           {
               vch = vh - 5;
           }
           if (vch > vw / 2 / Math.Tan(vra))
           {
               vch = vw / 2 / Math.Tan(vra);
           }
           var vPoint2 = new Point2(vw / 2, vh);
           var p17 = vPoint2.RadialMove((vch / Math.Cos(vra)), -Geo.HalfPI - vra);

           var p20 = new Point2(-vw / 2, vh);
           var p21 = p20.RadialMove((vch / Math.Cos(vra)), -Geo.HalfPI + vra);

          
           var pp1 = new Pline();
           pp1.Add(p11, p12, true);
           pp1.AddM(p13, p17);
           if (p17.DistTo(p21) > 0.01)
               pp1.Add(p21);
           pp1.Add(p16, p15, true);
           pp1.Add(p14);

            // The tongue is 0.5 narrower on each side than the slot. It ends at L6 - 10, leaving
            // L8 below it: with L6 = 20 and L8 = 5, the slot bottom is at 5 and the tongue bottom
            // at 10.
            double vtd=L5-0.5;
           var vp1 = new Point2(-L1, vh);
           var vp2 = new Point2(-L1, L6 + L8);
           var vp3 = new Point2(-vtd,  vp2.Y);
           var vp4 = new Point2(-vtd,  L6 - 10);
           var vp5 = new Point2(vtd,  vp4.Y);
           var vp6 = new Point2(vtd,  vp3.Y);
           var vp7 = new Point2(L2, L8 + L6);
           var vp8 = new Point2(L2, vh);
           pp1.AddM(vp1, vp2, vp3, vp4, vp5, vp6, vp7, vp8);
           pp1.IsClosed = true;
           return new[]
               {
                   pp0,
                   pp1
               };
           

       }

        /// <summary>
        /// Keyed by the collapsed valency and holding only unflipped, frozen arrays; as a static
        /// field it is shared by every instance.
        /// </summary>
        static Dictionary<EBValency, Pline[]> sVPline=new Dictionary<EBValency, Pline[]>();

        EType mType;

        /// <summary>
        /// Leaves mTool null, so Owner must be assigned before Build runs.
        /// </summary>
        [Used]
        BParametric()
        {
        }

        public BParametric(BTool tool)
        {
            mTool = tool;
             
        }

        public BTool Owner
        {
            get { return mTool; }
            set { mTool = value; }
        }

        public EType Type
        {
            get
            {
                return mType;
            }
            set
            {
                mType = value;
            }
        }

        /// <summary>
        /// Holds the L1–L13 and Flipped values read by the properties above; replacing it through
        /// Args swaps the whole set.
        /// </summary>
        Dictionary<string,float> mArgs=new Dictionary<string, float>();

        public Dictionary<string, float> Args
        {
            get
            {
                return mArgs;
            }
            set
            {
                mArgs = value;
            }
        }

        List<FBParamPiece> mProfiles;

        public List<FBParamPiece> Profiles
        {
            get { return mProfiles; }
            set { mProfiles = value; }
        }

        BTool mTool;
    }
}
