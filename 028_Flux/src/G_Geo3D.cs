/*
 * Builds a convex hull as a half-edge structure and reads geometry from it, alongside a class that
 * integrates mass, center of mass and inertia over closed triangle lists. A Polyhedron starts from
 * a seed tetrahedron; each AddToHull call removes the faces that see the new point, closes the
 * hole with a fan of triangles to it, then merges coplanar neighbors and tidies the edge loops.
 * Faces and edges share the polyhedron's point list by index. Discarded faces leave null slots
 * until Compact removes them and renumbers the points.
 */
#nullable enable

using Flux;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   public class Polyhedron
   {
      /// <summary>
      /// Every node carries its face's plane normal, so shading is flat per face; the outline lines
      /// close from the last vertex back to the first.
      /// </summary>
      public CMesh ToMesh()
      {
         var cmb=new CMesh.Builder();
         foreach(var f in mFaces.NonNull())
         {
            var pts=f.Vertices.Select(a=>(Point3f)a).ToList();
            var ts=new Tess3D(pts).Tesselate(f.Normal);
            foreach(var i in ts) { cmb.AddNode(pts[i],f.Normal); }
            for(int j=0; j<pts.Count; j++) cmb.AddLine(pts[j],pts[(j+1)%pts.Count]);
         }
         return cmb.Build();
      }
      /// <summary>
      /// Covers every entry of mPts, so before Compact it can include points no remaining face
      /// uses.
      /// </summary>
      public Bound3 GetBound(Matrix3 xfm)
         => new(mPts.Select(a=>a*xfm));

      public Bound3 GetBound(in CoordSystem cs)
         => GetBound(Matrix3.To(cs));

      /// <summary>
      /// Casts a ray from cg along down and returns the Snap of cg onto the first hit face whose
      /// snapped point lies inside it. When the snapped point falls outside, down is bent toward
      /// it, but end was fixed for this pass, so the new direction only applies to the next pass.
      /// At most Faces.Count passes run before the fallback.
      /// </summary>
      public Point3 GetRest(Point3 cg,Vector3 down)
      {
         for(int attempt=0; attempt<Faces.Count;attempt++)
         {
            var end=cg+down;
            foreach(var f in Faces)
            {
               var def=f.Def;
               var inter=def.Intersect(cg,end);
               if(inter.IsNil || inter.LieOn(cg,end)<0) continue;
               if(!f.Contains(inter)) continue;
               def=f.Def;
               var snap=def.Snap(cg);
               if(f.Contains(snap)) return snap;
               down=(snap-cg).Normalized();
            }
         }
         //Relent and stow for the nearest one
         var end2=cg+down;
         // Fallback: the plane met nearest ahead of cg, past a 0.0001 margin, wins; if none
         // qualifies, the preset Faces[0] is used.
         Face? best=Faces[0];
         double dist=1e10;
         foreach(var f in Faces)
         {
            var def=f.Def;
            var inter=def.Intersect(cg,end2);
            if(inter.IsNil) continue;
            var d=inter.LieOn(cg,end2);
            if(d<0.0001 || d>=dist) continue;
            dist=d;
            best=f;
         }
         return best.Def.Snap(cg);
      }

      List<Point3> mPts=new();
      /// <summary>
      /// Indexed by Face.UID; discarded faces leave null slots so the UIDs of other faces keep
      /// matching their slots.
      /// </summary>
      List<Face?> mFaces=new();

      internal Polyhedron(Point3 a,Point3 b,Point3 c,Point3 d)
      {
         mPts.AddM(a,b,c,d);

         var f=MakeFace(0,1,2);
         // Point d must not be visible from face 0,1,2, or construction throws; each seed edge
         // then gets a triangle to point 3, and the three side triangles are paired around the
         // ring.
         Check(!f.Visible(d),"E01: Bad seed tetrahedron");

         var etc=f.Edges.Select(edge=>MakeTriangle(edge,3)).ToList();
         for(int i=0; i<3; i++)
            Connect(etc[i],etc[(i+1)%3]);
      }

      internal void AddToHull(int n,Point3 pt)
      {
         // No visible face means pt is inside, or within the 1e-6 tolerance, and the hull is left
         // unchanged.
         var ser=mFaces.Where(f=>f!=null && f.Visible(pt)).ToList();
         if(ser.Count==0) return;

         // Bumping mTag makes all earlier tags stale, so faces never need clearing.
         mTag++;
         ser.ForEach(a=>a.NTag=mTag);

         // The horizon is the twins of visible edges that border untagged faces, so it is kept on
         // the surviving side.
         var loop=ser.SelectMany(a=>a.Edges)
                     .Where(a=>a.Twin.Face.NTag!=mTag)
                     .Select(a=>a.Twin).ToList();

         // Chains horizon edges end to start into one loop; for example, 7→2, 4→7, 2→4 become 4→7,
         // 7→2, 2→4. If the chain breaks, the method returns before anything is discarded or
         // added.
         int start=loop[0].End;
         var sorted=new List<Edge> { loop[0] };
         loop.RemoveAt(0);

         while(loop.Count>0)
         {
            bool found=false;
            for(int i=0; i<loop.Count; i++)
            {
               if(loop[i].Start==start)
               {
                  start=loop[i].End;
                  sorted.Add(loop[i]);
                  loop.RemoveAt(i);
                  found=true;
                  break;
               }
            }
            if(!found)
            {
               Debug.Suspicious(0x30);
               return;
            }
         }

         // Discarding unlinks the twins, which frees each horizon edge for MakeTriangle.
         ser.ForEach(a=>a.Discard());
         int nid=mPts.Count;
         mPts.Add(pt);

         // Triangle i on horizon edge s→e is (e, s, new); its edge new→e pairs with edge e→new of
         // triangle i+1, whose horizon edge starts at e, and the last wraps to the first.
         var newTris=sorted.Select(a=>MakeTriangle(a,nid)).ToList();

         for(int i=0; i<newTris.Count; i++)
         {
            var f1=newTris[i];
            var f2=newTris[(i+1)%newTris.Count];
            Connect(f1,f2);
         }

         // Each merge can enlarge f1 and expose another coplanar neighbor, so merging repeats.
         foreach(var f1 in newTris)
         {
            while(MergeCoplanar(f1)) ;
         }
      }

      /// <summary>
      /// Drops null slots and renumbers points in order of first use as an edge start, omitting
      /// unused ones; starts 5, 2, 5 become 0, 1, 0.
      /// </summary>
      internal void Compact()
      {
         mFaces=mFaces.NonNull().ToList();
         var pts=new List<Point3>();
         var dict=new Dictionary<int,int>();
         foreach(var e in mFaces.SelectMany(a=>a.Edges))
         {
            if(!dict.TryGetValue(e.Start,out var n))
            {
               dict[e.Start]=n=pts.Count;
               pts.Add(mPts[e.Start]);
            }
            e.Start=n;
         }
         mPts=pts;
      }

      void Check(bool condition,string message)
      {
         if(!condition) throw new InvalidOperationException($"Polyhedron: {message}");
      }

      /// <summary>
      /// Pairs the first unpaired edge of f1 with an unpaired edge of f2 running the opposite way
      /// between the same points; one pair per call, and no match throws.
      /// </summary>
      void Connect(Face f1,Face f2)
      {
         if(f1==f2) throw new NotImplementedException();
         foreach(var e1 in f1.Edges)
         {
            if(e1.Twin!=null) continue;
            var end=e1.End;
            foreach(var e2 in f2.Edges)
            {
               if(e2.Twin!=null) continue;
               if(e2.Start!=end || e2.End!=e1.Start) continue;
               e1.Twin=e2;
               e2.Twin=e1;
               return;
            }
         }
         throw new NotImplementedException();
      }

      /// <summary>
      /// The plane comes from the first three vertices, and the UID is the face's slot in mFaces.
      /// </summary>
      Face MakeFace(params int[] nodes)
      {
         var edges=nodes.Select(a=>new Edge { Start=a }).ToList();
         var f=new Face(this,edges[0]);
         for(int i=0; i<edges.Count; i++)
         {
            var e1=edges[i];
            var e2=edges[(i+1)%edges.Count];
            e1.Next=e2; e2.Prev=e1;
            e1.Face=f;
         }
         f.FinishInit(mFaces.Count);
         mFaces.Add(f);
         return f;
      }

      /// <summary>
      /// The new face runs edge.End, edge.Start, c, so its first edge reverses edge and Connect
      /// twins exactly those two.
      /// </summary>
      Face MakeTriangle(Edge edge,int c)
      {
         if(edge.Twin!=null) throw new NotImplementedException();
         var a=edge.Next.Start;
         var b=edge.Start;
         var f=MakeFace(a,b,c);
         Connect(f,edge.Face);
         return f;
      }

      /// <summary>
      /// Merges f1 with the first twin-linked neighbor whose normal matches by EQ: the shared edge
      /// pair is spliced out, f2's edges join f1's loop and f2's slot is nulled, while f1 keeps its
      /// own plane. Edge0 moves off e1 before the splice so the loop walk starts on a live edge.
      /// One merge per call.
      /// </summary>
      bool MergeCoplanar(Face f1)
      {
         var normal=f1.Normal;
         foreach(var e1 in f1.Edges)
         {
            var e2=e1.Twin;
            if(e2==null) continue;
            var f2=e2.Face;
            if(!f2.Normal.EQ(normal)) continue;
            if(f1==f2) throw new NotImplementedException();
            f2.Edges.ForEach(a=>a.Face=f1);
            f1.Edge0=e1.Next;

            e1.Prev.Next=e2.Next;
            e1.Next.Prev=e2.Prev;
            e2.Prev.Next=e1.Next;
            e2.Next.Prev=e1.Prev;

            e1.Next=e1.Prev=e2.Next=e2.Prev=null;
            e1.Twin=e2.Twin=null;
            e1.Face=e2.Face=null;
            f2.Edge0=null;
            f2.Discard();

            while(RemoveSwitchbacks(f1)) ;
            while(RemoveCollinear(f1)) ;
            return true;
         }
         return false;
      }

      /// <summary>
      /// A loop shrunk to two edges has no area, so its two outer twins are linked across it and
      /// the face is removed.
      /// </summary>
      void CheckDegenerate(Face f1)
      {
         var e1=f1.Edge0;
         var e2=e1.Next;
         if(e2.Next!=e1) return; //Not degenerate
         if(e1.Twin==e2) throw new NotImplementedException();
         e1.Twin.Twin=e2.Twin;
         e2.Twin.Twin=e1.Twin;
         e1.Twin=e2.Twin=null;
         f1.Discard();
      }

      /// <summary>
      /// Finds a vertex where f1 and a single other face meet with consecutive edges on both sides;
      /// each side fuses its two edges into one, the fused edges become twins, and any face left
      /// with two edges is removed.
      /// </summary>
      bool RemoveCollinear(Face f1)
      {
         foreach(var e1 in f1.Edges)
         {
            if(!(e1.Twin.Face==e1.Next.Twin.Face)) continue;
            var f2=e1.Twin.Face;
            if(f2==f1) throw new NotImplementedException();
            var e1n=e1.Next; var e2=e1n.Twin; var e2n=e2.Next;
            if(e2n.Twin!=e1) throw new NotImplementedException();
            f1.Edge0=e1; f2.Edge0=e2;
            e1.Next=e1n.Next;
            e1n.Next.Prev=e1;
            e2.Next=e2n.Next;
            e2n.Next.Prev=e2;
            e1.Twin=e2;
            e2.Twin=e1;

            CheckDegenerate(f1);
            CheckDegenerate(f2);
            return true;
         }
         return false;
      }

      /// <summary>
      /// A switchback is an edge followed at once by its own twin in the same face, a spike out and
      /// straight back, which merging can leave; both are spliced out, and Edge0 moves before them.
      /// </summary>
      bool RemoveSwitchbacks(Face f1)
      {
         foreach(var e1 in f1.Edges)
         {
            var e2=e1.Twin;
            if(e1.Face!=e2.Face) continue;
            if(e1.Next!=e2) continue;
            //Switchback!
            f1.Edge0=e1.Prev;
            e1.Prev.Next=e2.Next;
            e2.Next.Prev=e1.Prev;
            e1.Prev=e1.Next=e2.Prev=e2.Next=null;
            e1.Twin=e2.Twin=null;
            e1.Face=e2.Face=null;
            return true;
         }
         return false;
      }

      public IReadOnlyList<Point3> Pts => mPts;
      public IReadOnlyList<Face?> Faces => mFaces;

      /// <summary>
      /// Stamp for the current AddToHull call; faces with NTag equal to it are being removed.
      /// </summary>
      int mTag;

      public sealed class Edge
      {
         internal int Start;
         /// <summary>
         /// Derived from the next edge, so it is only valid while the edge is linked into a loop.
         /// </summary>
         internal int End => Next.Start;
         internal Edge? Twin;
         internal Face? Face;    // Pointers to edges and faces within this
         internal Edge? Prev;
         internal Edge? Next;

         public override string ToString()
         {
            var et=Twin!=null ? "TWIN" : "";
            return $"Edge {Start}..{End} Face:{Face!.UID} {et}";
         }
      }

      public sealed class Face
      {
         internal int UID;
         internal int NTag;
         internal Edge? Edge0;
         internal Polyhedron Poly;
         /// <summary>
         /// Fixed once by FinishInit and not recomputed when merges change the loop.
         /// </summary>
         PlaneDef mDef;

         internal Face(Polyhedron poly,Edge edge0)
         {
            Poly=poly;
            Edge0=edge0;
         }

         /// <summary>
         /// Drops the axis where the normal is largest, ties going Z over Y over X, and requires pt
         /// on one side of every edge; normal (0.6, 0, 0.8) compares (X, Y). Edges whose line pt
         /// lies near are skipped, so boundary points count as inside.
         /// </summary>
         internal bool Contains(Point3 pt)
         {
            int dir=0;
            var n=Normal;
            n=Geo.V3(Math.Abs(n.X),Math.Abs(n.Y),Math.Abs(n.Z));
            if(n.Y>=n.X && n.Y>=n.Z) dir=1;
            if(n.Z>=n.X && n.Z>=n.Y) dir=2;

            Point2 map(Point3 pt3) =>
               dir switch
               {
                  0=>new(pt3.Y,pt3.Z),
                  1=>new(pt3.X,pt3.Z),
                  _=>new(pt3.X,pt3.Y)
               };

            var pt2=map(pt);
            var verts=Vertices.Select(map).ToList();
            int side=0;
            int n2=verts.Count;
            for(int i=verts.Count-1; i>=0; i--)
            {
               var v1=verts[i];
               var v2=verts[(i+1)%n2];
               if(pt2.DistToLineSq(v1,v2)<1e-6) continue; // Pt on edge
               var sd=pt2.Side(v1,v2);
               if(sd==0) continue; // On edge
               if(side==0) side=sd;
               if(side!=sd) return false;
            }
            return true;
         }

         internal PlaneDef Def => mDef;

         /// <summary>
         /// Unlinks twins on both sides, leaving the neighbors with open edges for new faces to
         /// pair with.
         /// </summary>
         internal void Discard()
         {
            Poly.mFaces[UID]=null;
            foreach(var e in Edges)
            {
               if(e.Twin==null) continue;
               e.Twin.Twin=null;
               e.Twin=null;
               e.Face=null;
            }
            Edge0=null;
         }

         internal IEnumerable<Edge> Edges
         {
            get
            {
               // A discarded face has no Edge0 and yields no edges.
               if(Edge0==null) yield break;
               var x=Edge0;
               do
               {
                  yield return x;
                  x=x.Next;
               } while(x!=Edge0);
            }
         }

         internal void FinishInit(int uid)
         {
            UID=uid;
            var arr=Vertices.ToList();
            mDef=new(arr[0],arr[1],arr[2]);
         }

         /// <summary>
         /// Ties keep the first edge found; a face with no edges returns double.MinValue and Nil
         /// ends.
         /// </summary>
         public double GetLongestEdgeInfo(out Point3 start,out Point3 end,out Vector3 faceNormal)
         {
            var max=double.MinValue;
            start=end=Point3.Nil;
            faceNormal=Def.Normal;
            foreach(var e in Edges)
            {
               var ps=Poly.mPts[e.Start];
               var pe=Poly.mPts[e.End];
               var d=ps.DistTo(pe);
               if(d<=max) continue;
               start=ps;
               end=pe;
               max=d;
            }
            return max;
         }

         internal Vector3 Normal => Def.Normal;

         public override string ToString() =>
            $"Face {UID} Edges:{Edges.Count()} NTag:{NTag}";

         /// <summary>
         /// Only points more than 1e-6 on the negative side count, so points on or near the plane
         /// never remove a face.
         /// </summary>
         internal bool Visible(Point3 pt)
            => Def.SignedDist(pt)<-1e-6; //To prevent tiny normals after merge from being visible correctly

         internal IEnumerable<Point3> Vertices => Edges.Select(edge=>Poly.mPts[edge.Start]);
      }
   }

   public class MassProps
   {
      float mMass;
      Point3f mCM;
      float mXX,mYY,mZZ,mXY,mYZ,mXZ;

      public MassProps(IEnumerable<Point3f> pts,double density)
      {
         Init(pts,density);
      }

      /// <summary>
      /// Mesh i is transformed by xfms[i], and all triangles are integrated as one solid.
      /// </summary>
      public MassProps(IList<CMesh> meshes,IList<Matrix3> xfms,double density)
      {
         var pts=new List<Point3f>();
         for(int i=0; i<meshes.Count;i++)
         {
            Matrix3 m=xfms[i];
            CMesh x=meshes[i];
            var (vs,nps)=x.GetTriangles();
            foreach(var n in nps) pts.Add(vs[n]*m);
         }
         Init(pts,density);
      }

      /// <summary>
      /// Points come in triples, one triangle each, wound so the edge cross product points outward,
      /// or mass comes out negative. Each triangle adds its share by the divergence theorem: a[0]
      /// volume, a[1..3] first moments, a[4..6] squared moments, a[7..9] xy, yz, zx products.
      /// </summary>
      public void Init(IEnumerable<Point3f> pts,double density)
      {
         double a0,b0,b1,c0,c1,k0,k1,xg0,xg1,xg2,yg0,yg1,yg2,zg0,zg1,zg2;
         double[] a=new double [10];
         int[] n={ 6, 24, 24, 24, 60, 60, 60, 120, 120, 120 };

         for(var it=pts.GetEnumerator(); it.MoveNext();)
         {
            Point3 p0=(Point3)it.Current; it.MoveNext();
            Point3 p1=(Point3)it.Current; it.MoveNext();
            Point3 p2=(Point3)it.Current;

            var ax=p0.X; var ay=p0.Y; var az=p0.Z;
            var bx=p1.X; var by=p1.Y; var bz=p1.Z;
            var cx=p2.X; var cy=p2.Y; var cz=p2.Z;

            var x10=bx-ax; var y10=by-ay; var z10=bz-az;
            var x20=cx-ax; var y20=cy-ay; var z20=cz-az;

            double nx=y10*z20-y20*z10;
            double ny=z10*x20-x10*z20;
            double nz=x10*y20-x20*y10;

            Eval(ax,bx,cx,out a0,out k0,out k1,out xg0,out xg1,out xg2);
            Eval(ay,by,cy,out _,out b0,out b1,out yg0,out yg1,out yg2);
            Eval(az,bz,cz,out _,out c0,out c1,out zg0,out zg1,out zg2);

            a[0]+=nx*a0;
            a[1]+=nx*k0;
            a[2]+=ny*b0;
            a[3]+=nz*c0;
            a[4]+=nx*k1;
            a[5]+=ny*b1;
            a[6]+=nz*c1;
            a[7]+=nx*(ay*xg0+by*xg1+cy*xg2);
            a[8]+=ny*(az*yg0+bz*yg1+cz*yg2);
            a[9]+=nz*(ax*zg0+bx*zg1+cx*zg2);
         }

         for(int i=0; i<10; i++) a[i]/=n[i];

         // Example: a closed cube of side 10 gives a[0]=1000, so density 7.8 gives mass 0.0078.
         // Empty input leaves a[0] at 0 and the center at NaN.
         mMass=1f*(float)(a[0]*density/1000000);
         mCM=new((float)(a[1]/a[0]),
                  (float)(a[2]/a[0]),
                  (float)(a[3]/a[0]));

         var den=density/1e12;
         // The parallel-axis theorem moves moments from the origin to the center of mass; products
         // are stored negated as tensor entries.
         mXX=(float)(den*(a[5]+a[6]-a[0]*(mCM.Y*mCM.Y+mCM.Z*mCM.Z)));
         mYY=(float)(den*(a[4]+a[6]-a[0]*(mCM.Z*mCM.Z+mCM.X*mCM.X)));
         mZZ=(float)(den*(a[4]+a[5]-a[0]*(mCM.X*mCM.X+mCM.Y*mCM.Y)));
         mXY=(float)(den*(-a[7]+a[0]*mCM.X*mCM.Y));
         mYZ=(float)(den*(-a[8]+a[0]*mCM.Y*mCM.Z));
         mXZ=(float)(den*(-a[9]+a[0]*mCM.Z*mCM.X));

         if(mMass<0 && !BA.Testing)
         {
            Debug.Suspicious(42);
         }
      }

      private MassProps() { }

      public static MassProps Empty { get; } = new MassProps();

      /// <summary>
      /// Example: mass 2 with v=(1000,0,0) scales to (1,0,0), adding 2 to YY and ZZ and leaving XX
      /// and the products unchanged; CM is not moved.
      /// </summary>
      public MassProps Shifted(Vector3 v)
      {
         v*=.001; //Yes, ignore units
         MassProps res=new() { mMass=mMass, mCM=mCM };
         res.mXX=(float)(mXX+mMass*(v.Y*v.Y+v.Z*v.Z));
         res.mYY=(float)(mYY+mMass*(v.X*v.X+v.Z*v.Z));
         res.mZZ=(float)(mZZ+mMass*(v.X*v.X+v.Y*v.Y));
         res.mXY=(float)(mXY-mMass*(v.X*v.Y));
         res.mYZ=(float)(mYZ-mMass*(v.Y*v.Z));
         res.mXZ=(float)(mXZ-mMass*(v.X*v.Z));
         return res;
      }

      public float Mass
      {
         get => mMass;
         set
         {
            // Inertia scales with the new-to-old mass ratio; from a mass of 0 the ratio is not
            // finite.
            float rs=value/mMass;
            mMass=value;
            mXX*=rs;
            mYY*=rs;
            mZZ*=rs;
            mXY*=rs;
            mYZ*=rs;
            mXZ*=rs;
         }
      }
      public Point3f CM => mCM;
      public float XX => mXX;
      public float YY => mYY;
      public float ZZ => mZZ;
      public float XY => mXY;
      public float YZ => mYZ;
      public float XZ => mXZ;

      /// <summary>
      /// For one coordinate of the three corners: f1 sums them, f2 sums all degree-2 products, f3
      /// all degree-3 products, and g0..g2 weight each corner for the product terms.
      /// </summary>
      static void Eval(double w0,double w1,double w2,
                        out double f1,out double f2,out double f3,
                        out double g0,out double g1,out double g2)
      {
         double temp0=w0+w1;
         double f3t=w0*w0;
         double temp1=f3t+w1*temp0;
         f1=temp0+w2;
         f2=temp1+w2*f1;
         f3=w0*f3t+w1*temp1+w2*f2;
         g0=f2+w0*(f1+w0);
         g1=f2+w1*(f1+w1);
         g2=f2+w2*(f1+w2);
      }

   }

}
