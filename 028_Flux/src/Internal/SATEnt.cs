using static System.FormattableString;

namespace Flux.Internal {
/// <summary>
/// An entity of the solid-model text file. Constructing one registers it with the writer, its
/// position in the writer's list being the number other entities refer to it by ("$n").
/// </summary>
internal abstract class SATEnt {
   protected readonly SATWriter mSW;
   internal readonly string Name;
   internal readonly int Id;
   internal List<SATAttrib> Attribs;
   protected SATEnt(SATWriter sw, string name) {
      mSW = sw;
      Name = name;
      Id = sw.Data.Count;
      sw.Data.Add(this);
      }//ctor
   /// <summary>Writes the entity's fields after its name and attribute reference.</summary>
   internal abstract void Write();
   internal SATEnt Out(SATEnt ent) => Out(ent == null ? "$-1" : "$" + ent.Id);
   internal SATEnt Out(string text) {
      mSW.W.Write(text);
      mSW.W.Write(' ');
      return this;
      }//Out
   internal SATEnt Out(double d) => Out(Invariant($"{d:R}"));
   internal SATEnt Out(Point3 pt) => Out(pt.X).Out(pt.Y).Out(pt.Z);
   internal SATEnt Out(Vector3 v) => Out(v.X).Out(v.Y).Out(v.Z);
   }//class


/// <summary>An attribute hangs off its owner, chained to the owner's other attributes.</summary>
internal abstract class SATAttrib : SATEnt {
   private readonly SATEnt mOwner;
   protected SATAttrib(SATWriter sw, string name, SATEnt owner) : base(sw, name) {
      mOwner = owner;
      (owner.Attribs ??= new()).Add(this);
      }//ctor
   internal override void Write() {
      var list = mOwner.Attribs;
      int i = list.IndexOf(this);
      Out(i + 1 < list.Count ? list[i + 1] : null).Out(i > 0 ? list[i - 1] : null).Out(mOwner);
      }//Write
   }//class


internal class SATBody : SATEnt {
   public SATBody(SATWriter sw) : base(sw, "body") { }
   internal override void Write() {
      // Lump, wire, transform; the lump is built right after the body.
      Out("$1 $-1 $-1");
      }//Write
   }//class


internal abstract class SATCurve : SATEnt {
   protected SATCurve(SATWriter sw, string name) : base(sw, name) { }
   }//class


internal class SATEllipseCurve : SATCurve {
   private readonly Point3 mCenter;
   private readonly Vector3 mNormal, mMajor;
   private readonly double mRatio;
   public SATEllipseCurve(SATWriter sw, Point3 center, Vector3 normal, Vector3 major, double ratio) : base(sw, "ellipse-curve") {
      mCenter = center;
      mNormal = normal.Normalized();
      mMajor = major;
      mRatio = ratio;
      }//ctor
   internal override void Write() {
      Out(mCenter).Out(mNormal).Out(mMajor).Out(mRatio).Out("I I");
      }//Write
   }//class


internal class SATConeSurface : SATSurface {
   private readonly Point3 mOrg;
   private readonly Vector3 mAxis, mMajor;
   private readonly bool mFlipped;
   /// <summary>A cylinder: a cone with zero half-angle, radius the length of major.</summary>
   public SATConeSurface(SATWriter sw, Point3 org, Vector3 axis, Vector3 major, bool flipped) : base(sw, "cone-surface") {
      mOrg = org;
      mAxis = axis.Normalized();
      mMajor = major;
      mFlipped = flipped;
      }//ctor
   internal override void Write() {
      Out(mOrg).Out(mAxis).Out(mMajor).Out(1.0).Out("I I").Out(0.0).Out(1.0).Out(mMajor.Length)
         .Out(mFlipped ? "reversed" : "forward").Out("I I I I");
      }//Write
   }//class


internal class SATEdge : SATEnt {
   private readonly SATVertex mStart, mEnd;
   private readonly SATCurve mCurve;
   internal SATCoedge Coedge;
   public SATEdge(SATWriter sw, SATVertex start, SATVertex end, SATCurve curve) : base(sw, "edge") {
      mStart = start;
      mEnd = end;
      mCurve = curve;
      start.Edge ??= this;
      end.Edge ??= this;
      }//ctor
   internal override void Write() {
      Out(mStart).Out(mEnd).Out(Coedge).Out(mCurve).Out("forward");
      }//Write
   }//class


/// <summary>A coedge joins the writer's current loop, its neighbours being those before and after it there.</summary>
internal class SATCoedge : SATEnt {
   private readonly SATEdge mEdge;
   private readonly SATLoop mLoop;
   public SATCoedge(SATWriter sw, SATEdge edge) : base(sw, "coedge") {
      mEdge = edge;
      edge.Coedge ??= this;
      (mLoop = sw.Loop).Edges.Add(this);
      }//ctor
   internal override void Write() {
      var list = mLoop.Edges;
      int i = list.IndexOf(this), n = list.Count;
      Out(list[(i + 1) % n]).Out(list[(i + n - 1) % n]).Out("$-1").Out(mEdge).Out("forward").Out(mLoop).Out("$-1");
      }//Write
   }//class
}//namespace
