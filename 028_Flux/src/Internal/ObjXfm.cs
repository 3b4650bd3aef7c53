/*
 * Builds a chain of transform nodes for a scene, each holding its object-to-parent matrix and the
 * derived object-to-world and model-view-projection matrices. Append creates a child of this node
 * and computes it at once. Children cache their parent's ObjToWorld, so Recompute must run again
 * on each node when a parent or the scene matrices change. Unproject maps a screen point and depth
 * back into object space through a lazily cached inverse.
 */
using Flux.OpenGL;

namespace Flux.Internal {

   /// <summary>Transform Node</summary>
   internal class ObjXfm {
      public ObjXfm Parent {get; private set;}
      private Matrix3 Incremental { get;set;} //object to parent space transform
      public Matrix3
         ObjToWorld,
         ObjModelViewProjection,
         ObjModelViewProjectionFull;
      public float ModelXfmAngle;
      public bool Updated;
      private Matrix3 InvObjMVP;
      private bool miInvObjMVPValid;
      private Scene mScene;
      public VModel XfmSrc;
      
      public ObjXfm(Scene scene,VModel src) {
         Parent=null;
         XfmSrc=src;
         Incremental=ObjToWorld=Matrix3.Identity;
         mScene=scene;
         }//ctor

      public ObjXfm Append(Matrix3 xfm, VModel xfmSrc) {
         var newObj = new ObjXfm(mScene, xfmSrc) { Parent = this, Incremental = xfm };
         newObj.Recompute();
         return newObj;
         }//Append

      public override string ToString() {
         return $"ObjXfm: {XfmSrc}";
         }//ToString

      public Point3 Unproject(Point2 ptScreen,double depth) {
         var vp=GL.Viewport;
         if(!miInvObjMVPValid) {
            miInvObjMVPValid=true;
            InvObjMVP=ObjModelViewProjection.GetInverse();
            }
         // Pixels become normalized coordinates from -1 to 1, with Y negated; e.g. x 200 in a
         // 400-wide viewport gives 0, and depth 0 to 1 maps to -1 to 1.
         var x=2*ptScreen.X/vp.X - 1;
         var y=-(2*ptScreen.Y/vp.Y - 1);
         var z=2*depth - 1;
         var v4=new Vector4f(x, y, z, 1) * InvObjMVP;
         var v3=(Vector3f)v4;
         return Geo.P3(v3.X, v3.Y, v3.Z);
         }//Unproject

      public void Recompute() {
         // A node with no parent, or whose source marks its transform absolute, ignores the parent
         // and uses its own matrix as the world transform.
         var absXfm=Parent==null || XfmSrc?.IsAbsoluteXfm==true;
         // Vectors multiply on the left, as with the X axis below, so Incremental applies first
         // and the parent's transform after it.
         ObjToWorld=(absXfm ? Incremental : Incremental*Parent.ObjToWorld);
         ObjModelViewProjection=ObjToWorld*mScene.WorldXfm*mScene.ProjectionXfm;
         ObjModelViewProjectionFull=ObjToWorld*mScene.WorldXfm*mScene.ProjectionXfmFull;
         Updated=true;
         // Clearing this makes the next Unproject invert the new matrix instead of reusing a stale
         // inverse.
         miInvObjMVPValid=false;
         var xaxis=Vector3.XAxis*ObjToWorld;
         // Stores the angle in radians of the transformed X axis within the XY plane.
         ModelXfmAngle=(float)System.Math.Atan2(xaxis.Y, xaxis.X);
         }//Recompute

      }//class

   }//namespace
