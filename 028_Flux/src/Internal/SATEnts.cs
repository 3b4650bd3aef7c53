/*
 * Entity records for a SAT model writer: each class passes its record name to SATEnt and, in
 * Write, emits its fields through chained Out calls that refer to other entities. Constructors
 * register on the shared SATWriter, so construction order matters: a shell before its faces, a
 * surface before the face that takes it, and a face before its loops. Faces and loops also link
 * each new sibling from the previous last one, forming the next chains that Write emits.
 */
using System.Collections.Generic;
using System;
using static System.Math;
using static System.FormattableString;

namespace Flux.Internal {
internal class SATFace : SATEnt {
   private readonly SATSurface mSurface;
   private readonly SATShell mShell;
   private SATFace mNext;
   internal readonly List<SATLoop> Loops = new();
   public SATFace(SATWriter sw):base(sw, "face") {
      mSurface = sw.Surface;
      sw.Face = this;
      if (sw.Shell.Faces.Count > 0)
         sw.Shell.Faces.Final().mNext=this;
      (mShell=sw.Shell).Faces.Add(this);
      }//ctor
   internal override void Write() {
      // Requires at least one loop, since Loops[0] is written as the face's first loop.
      Out(mNext).Out(Loops[0]).Out(mShell)
         .Out("$-1");
      Out(mSurface).Out("forward single");
      }//Write
   }//class


internal class SATLoop : SATEnt {
   private readonly SATFace mFace;
   private SATLoop mNext;
   public readonly List<SATCoedge> Edges=new();
   public SATLoop(SATWriter sw):base(sw, "loop") {
      mFace=sw.Face;
      sw.Loop = this;
      if (mFace.Loops.Count > 0)
         mFace.Loops.Final().mNext = this;
      mFace.Loops.Add(this);
      }//ctor
   internal override void Write() {
      // Requires at least one coedge, since Edges[0] is written.
      Out(mNext).Out(Edges[0]).Out(mFace);
      }//Write
   }//class


internal class SATLump : SATEnt {
   public SATLump(SATWriter sw) : base(sw, "lump") { }
   internal override void Write() {
      Out("$-1 $2 $0");
      }//Write
   }//class


internal class SATPlaneSurface : SATSurface {
   private readonly Point3 mRoot;
   private readonly Vector3 mNormal,mVecU;
   public SATPlaneSurface(SATWriter sw,Point3 root,Vector3 normal):base(sw, "plane-surface") {
      mRoot=root;
      mNormal=normal;
      // Only the derived U direction is kept; the second output of GetXYFromZ is discarded.
      normal.GetXYFromZ(out mVecU, out _);
      }//ctor
   internal override void Write() {
      Out(mRoot).Out(mNormal).Out(mVecU).Out("forward_v I I I I");
      }//Write
   }//class


internal class SATPoint : SATEnt {
   private readonly Point3 mpt;
   public SATPoint(SATWriter sw,Point3 pt):base(sw, "point") { 
      this.mpt=pt; 
      }//ctor
   internal override void Write() {
      Out(mpt);
      }//Write
   }//class


internal class SATRGBAttrib : SATAttrib {
   private readonly Color32 mRGB;
   public SATRGBAttrib(SATWriter sw,Color32 rgb,SATEnt owner) : base(sw, "rgb_color-st-attrib", owner) {
      mRGB=rgb;
      }//ctor
   internal override void Write() {
      base.Write();
      // Channels are written as fractions of 255; e.g. 255 becomes 1 and 128 about 0.502.
      Out(mRGB.R/255d).Out(mRGB.G/255d).Out(mRGB.B/255d);
      }//Write
   }//class


internal class SATShell : SATEnt {
   internal readonly List<SATFace> Faces=new();
   public SATShell(SATWriter sw) : base(sw, "shell") {
      sw.Shell=this;
      }//ctor
   internal override void Write() {
      // Requires at least one face, since Faces[0] is written.
      Out("$-1 $-1").Out(Faces[0]).Out("$-1 $1");
      }//Write
   }//class


internal class SATStraightCurve : SATCurve {
   private readonly Point3 mStart;
   private readonly Vector3 mDir;
   public SATStraightCurve(SATWriter sw, Point3 start, Vector3 dir) : base(sw, "straight-curve") {
      mStart=start;
      mDir = dir;
      } //ctor
   internal override void Write() {
      Out(mStart).Out(mDir).Out("I I");
      }//Write
   }//class


internal abstract class SATSurface : SATEnt {
   protected SATSurface(SATWriter sw,string name) : base(sw, name) {
      sw.Surface = this;
      }//ctor
   }//class


internal class SATVertex : SATEnt {
   internal SATEdge Edge;
   private readonly SATPoint mPoint;
   public SATVertex(SATWriter sw,Point3 pt) : base(sw, "vertex") {
      // Each vertex creates its own point record; Edge stays null until assigned before writing.
      mPoint=new SATPoint(sw, pt);
      }//ctor
   internal override void Write() {
      Out(Edge).Out(mPoint);
      }//Write
   }//class

}//namespace
