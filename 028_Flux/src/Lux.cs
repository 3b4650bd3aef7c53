/*
 * Holds the process-wide rendering state for a single OpenGL panel: the scene shown in the UI,
 * picking, screen and off-screen rendering, a frame loop for animation, and an immediate-mode
 * style drawing API. The drawing methods do not draw at once; each one fills a GLArray chosen by
 * shader program and records a GLSlice into the linked SGNode list of the current Drawee, so
 * Drawee must be set before any Draw or Fill call. Render clears the buffers, preps the scene and
 * lets it replay those nodes, and it returns a Figure or the pick buffers depending on the target.
 * Picking reads the pick buffers and turns the colour of one pixel back into a batch id. All state
 * is static and shared, and the code expects a single thread with no nested BeginDraw or Render.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Flux.Internal;
using Flux.OpenGL;

namespace Flux {

    public static class Lux {
        /// <summary>
        /// A single instance that every successful Pick call fills in and returns, so callers get
        /// the same object back each time, and a later pick overwrites what an earlier caller is
        /// holding.
        /// </summary>
        static readonly PickData mPickData=new PickData();

        /// <summary>
        /// Per-frame callbacks registered by StartContinuousRender. While this list is not empty,
        /// each screen render posts NextFrame, and Pick refuses to run.
        /// </summary>
        static readonly List<Action<double>> sRenderCompletes=new List<Action<double>>();

        public static bool BadOpenGL {
            get {return mBadOpenGL;}
        }

        public static bool DisablePick {get; set;}

        public static bool ColorStencil=false;//If drawn geometry adds to the color

        public static bool Stencil=true;//If drawn geometry add to the stencil

        /// <summary>
        /// Creates the shared LuxPanel the first time it is called. Later calls return that same
        /// instance.
        /// </summary>
        public static UserControl CreatePanel() {
            if(LuxPanel.It==null)
                LuxPanel.Create(false);
            return LuxPanel.It;
        }

        static bool mReady;
        public static bool Ready {
            get {return mReady;}
            // Setting the value to true reads the driver's version string and flags mBadOpenGL
            // when the leading major.minor is below 3.2. Setting it to false only clears the flag.
            internal set {
                mReady=value;
                if(!mReady)
                    return;
                // The trailing spaces make the string at least three characters long, so
                // Substring(0,3) cannot throw on a short version string. For example, "4.6.0 ..."
                // yields "4.6", which passes, and "3.1 ..." yields "3.1", which is below 3.199 and
                // is flagged.
                string sVersion=GL.GetString(EStringName.Version)+"   ";
                if(string.IsNullOrEmpty(sVersion))
                    sVersion="1.0";
                if(sVersion.Substring(0,3).ToDouble()<3.199)
                    mBadOpenGL=true;

                // The fatal report is deferred through BA.After and skipped entirely when
                // BA.BoostFlavor is set. In that case mBadOpenGL still blocks drawing and picking,
                // but no message is shown.
                if(!BA.BoostFlavor) {
                    BA.After(300,
                        delegate {
                            if(mBadOpenGL) {
                                string sMsg="Flux requires OpenGL 3.2 or above to work.\n";
                                sMsg+=string.Format("\nThis computer's graphics card does not meet this requirement.\nVersion: {1}\nVendor: {0}\n",GL.GetString(EStringName.Vendor),GL.GetString(EStringName.Version));
                                sMsg+="\nFlux cannot continue.";
                                BA.Fatal(sMsg);
                            }
                        });
                }
            }
        }

        static bool mBadOpenGL;
        static Scene mUIScene;

        public static Scene UIScene {
            get {return mUIScene;}
            // The order matters: the selection is cleared first, then the old scene is disposed,
            // then the new one is wrapped and shown, then a redraw is requested. Assigning the
            // scene that is already current disposes it before it is set again, and assigning null
            // only disposes and redraws.
            set {
                //Objectdrawers reference the scene in UIView, so clear
                //the selection before we get that far
                BHub.ClearSelection();

                if(mUIScene!=null)
                    mUIScene.Dispose();
                if((mUIScene=value)!=null) {
                    new SceneManipulator(mUIScene);
                    mUIScene.Root?.DoShow();
                }
                Redraw();
            }

        }


        /// <summary>
        /// Builds a LuxAnimateProp that moves the named property of target from one value to the
        /// other over the given seconds. The interpolator receives the start value, the end value
        /// and a double.
        /// </summary>
        public static void AnimateProp<T>(T from,T to,double seconds,Func<T,T,double,T> interpolator,
            Object target,string propname) {
                new LuxAnimateProp<T>(from,to,seconds,interpolator,target,propname);
        }

        public static VModel FindVMByObj(Object obj) {
            return mUIScene?.FindVMByObj(obj);
        }

        /// <summary>
        /// With no scene this falls back to a ray from the origin along +Z, so callers always get a
        /// line and never null.
        /// </summary>
        public static Line3 GetRay() {
            if(mUIScene==null)
                return new Line3(Point3.Zero,Geo.P3(0,0,1));
            return mUIScene.GetRay(GLMouse.Pos);
        }

        /// <summary>
        /// Maps a pixel to world coordinates for 2D projections only. For 3D scenes, or when there
        /// is no scene, the point is returned unchanged.
        /// </summary>
        public static Point2 PixelToWorld(Point2 pt) {
            if(mUIScene==null || mUIScene.Is3DProjection)
                return pt;
            NPoint2 viewport=mUIScene.Viewport;
            Bound2 b2=mUIScene.Bound2;
            Point2 ptMid=(Point2)b2.Midpoint;

            // These turn the pixel into normalized device coordinates in the range -1..1, with Y
            // flipped because pixel rows grow downward.
            double dx=pt.X*2/viewport.X-1;
            double dy=1-pt.Y*2/viewport.Y;
            double dw=b2.Width/2;
            double dh=b2.Height/2;
            // The bound is widened on one axis to match the viewport aspect, so the whole bound
            // stays visible. For example, a 200x100 viewport and a 10x10 bound at the origin give
            // dw=10 and dh=5, so pixel (200,0) maps to world (10,5).
            double dRatio=Math.Max((double)viewport.X,1)/Math.Max((double)viewport.Y,1);
            if(dw/dh>dRatio)
                dh=dw/dRatio;
            else
                dw=dh*dRatio;
            return new Point2(ptMid.X+dx*dw,ptMid.Y+dy*dh);
        }

        /// <summary>
        /// Picks at the current mouse pixel.
        /// </summary>
        public static PickData Pick() {return Pick(GLMouse.PosPixel);}

        /// <summary>
        /// Returns null while a render is in progress or continuous rendering is active, because
        /// the pick buffer would be rebuilt in the middle of a frame. It also returns null with no
        /// panel or scene, on an unsupported OpenGL, or when DisablePick is set.
        /// </summary>
        public static PickData Pick(NPoint2 pos) {
            if(sRenderCompletes.Count>0 || mRendering)
                return null;
            if(LuxPanel.It==null || mUIScene==null || mBadOpenGL || DisablePick)
                return null;
            mPickData.Modifiers=EModifiers.None;
            // When the scene supplies a 2D picker, the GPU pass is skipped. The hit is taken at
            // the mouse's 2D world point with Z=0, and the same point is used as both the local
            // and the world position.
            if(mUIScene.Picker2D!=null) {//Shortcut: picking exclusively in 2D
                Point2 pt=GLMouse.Pos2D;
                VModel v=mUIScene.Picker2D(pt);
                if(v==null)
                    return null;
                mPickData.VModel=v;
                mPickData.PtLocal=mPickData.PtWorld=Geo.P3(pt.X,pt.Y,0);
                return mPickData;
            }

            //Normal rendering path
            var size=LuxPanel.It.Size;
            // The pick buffer is rendered only once and then reused until FlushPickBuffer clears
            // the flag. Anything that changes the scene contents must call FlushPickBuffer, or
            // picks will read a stale image.
            if(!mPickBufferValid) { //If the scene contents are assumed not to change between picks,
                mPickBufferValid=true;//the pick buffer can be reused
                var tuple=(Tuple<byte[],float[]>)Render(mUIScene,size,ERenderTarget.Picking);
                mPickPixel=tuple.Item1;
                mPickDepth=tuple.Item2;
            }
            // The rows in the buffer run bottom-up, so Y is flipped. For example, with a 100x50
            // panel, pixel (10,5) is at index (50-5-1)*100+10=4410, and its colour bytes start at
            // 17640. A position outside the panel is rejected by the range check that follows.
            int iPixel=(size.Y-pos.Y-1)*size.X+pos.X;
            if(iPixel<0 || iPixel>=mPickDepth.Length)
                return null;
            float fDepthRaw=mPickDepth[iPixel];

            // The colour buffer has four bytes per pixel, read here in blue, green, red order.
            // Each channel is shifted down to its top 6 bits, and the three are packed into an
            // 18-bit id, so b=4, g=8, r=12 gives 3+(2<<6)+(1<<12)=4227. The white clear colour
            // packs to the all-ones id 262143.
            iPixel*=4;
            int b=mPickPixel[iPixel]>>2;
            int g=mPickPixel[iPixel+1]>>2;
            int r=mPickPixel[iPixel+2]>>2;
            int iVModel=r+(g<<6)+(b<<12);
            if(!mUIScene.PickdataFromBatch(iVModel,pos,fDepthRaw,mPickData))
                return null;
            return mPickData;
        }

        static byte[] mPickPixel;
        static float[] mPickDepth;
        static bool mPickBufferValid;
        /// <summary>
        /// Marks the cached pick image as stale, so the next Pick renders it again.
        /// </summary>
        public static void FlushPickBuffer() {
            mPickBufferValid=false;
        }

        /// <summary>
        /// Forgets which file each decal slot holds, so the next DrawDecal reloads the image. The
        /// texture names already generated are kept and reused.
        /// </summary>
        internal static void Reset() {
            sDecal.Clear();
        }

        /// <summary>
        /// Renders with the Null target, so the scene is prepped for the panel size (which is what
        /// GetRay needs) without any drawing.
        /// </summary>
        public static void PrepSceneForTesting() {
            Render(UIScene,LuxPanel.It.Size,ERenderTarget.Null);
        }

        static DateTime sLastFrametime;
        static DispatcherTimer sTimer;
        /// <summary>
        /// While the continuous-render timer is running it is restarted, so its tick fires only
        /// after a full interval passes with no Redraw. The panel redraw itself is requested only
        /// when a panel exists and OpenGL is supported.
        /// </summary>
        public static void Redraw() {
            if(sTimer!=null && sTimer.IsEnabled) {
                sTimer.Stop();
                sTimer.Start();
            }
            if(LuxPanel.It!=null && !mBadOpenGL)
                LuxPanel.It.Redraw();
        }

        /// <summary>
        /// Public static slot that nothing in this class reads or writes.
        /// </summary>
        public static Object TestPickObject;

        static bool mRendering;
        /// <summary>
        /// Renders the scene into an off-screen Figure of the given size and then disposes the
        /// scene, so the caller gives up ownership of the scene it passes in. Without a panel, or
        /// on an unsupported OpenGL, a blank Figure is returned instead.
        /// </summary>
        public static Figure RenderToFigure(Scene scene,NPoint2 size,bool adaptiveScale=false) {
            if(LuxPanel.It==null || mBadOpenGL)
                return Figure.Blank(size);
            // Pumps messages until any current render finishes and the panel is Ready, because
            // Render cannot be entered twice.
            while(mRendering || !Ready)
                BA.PumpMessages();
            Figure f=(Figure)Render(scene,size,ERenderTarget.Buffer);

            //Adaptive scale: See if the picture is smaller than the output area. If so, then
            //blow it up so that it fits
            if(adaptiveScale) {
                int left,bottom,right,top;
                f.GetContentRectangle(out left,out bottom,out right,out top);
                if(left<right && bottom<top) {
                    int w=size.X;
                    int h=size.Y;
                    // area is the largest uniform scale that still fits the content box into the
                    // output. For example, w=100 with content from x=20 to 60 allows 100/40=2.5
                    // horizontally. tarX is the fraction of the spare width that lies on the left,
                    // 20/(20+100-60)=0.33.
                    double area=Math.Min((double)w/(right-left),(double)h/(top-bottom));
                    double tarX=(double)left/Math.Max(left+w-right,1);   //This is where to map value to in the figure
                    double srcX=tarX.Along(left,right);   //This is where the pic is already in the source. keep tbis spot stationary when zooming
                    double tarY=(double)bottom/Math.Max(bottom+h-top,1);
                    double srcY=tarY.Along(bottom,top);
                    var panvector=scene.PanVector;
                    var zoomfactor=scene.ZoomFactor;
                    // The zoom uses 95% of the fitting scale to leave a margin. The pan and zoom
                    // are restored after the second render, so the only lasting change to the
                    // scene is the disposal below.
                    scene.Zoom(Geo.P2(srcX,srcY),area*0.95);
                    f=(Figure)Render(scene,size,ERenderTarget.Buffer);
                    scene.PanVector=panvector;
                    scene.ZoomFactor=zoomfactor;
                }
            }
            scene.Dispose();  //Render() auto disposes the Geometry in the Scene, so dispose all other stuff
            return f;
        }

        /// <summary>
        /// A request that arrives during another render is re-posted as a Redraw instead of being
        /// dropped. After drawing, a NextFrame is queued whenever continuous-render callbacks
        /// exist, which is what keeps the animation loop going.
        /// </summary>
        internal static void RenderToScreen(Scene scene) {
            if(mRendering) {
                BA.Post(delegate {Redraw();});
                return;
            }
            if(LuxPanel.It!=null && !mBadOpenGL)
                Render(scene,LuxPanel.It.Size,ERenderTarget.Screen);
            if(sRenderCompletes.Count>0)
                BA.Post(NextFrame);
        }

        /// <summary>
        /// Each callback gets the seconds elapsed since the previous frame. The list is walked from
        /// the end, so a callback can call StopContinuousRender on itself without causing another
        /// callback to be skipped. The final Redraw leads back into RenderToScreen, which closes
        /// the loop.
        /// </summary>
        static void NextFrame() {
            DateTime dtEnd=DateTime.Now;
            double seconds=(dtEnd-sLastFrametime).TotalSeconds;
            for(int i=sRenderCompletes.Count-1;i>=0;--i)
                sRenderCompletes[i](seconds);
            sLastFrametime=dtEnd;

            Redraw();
        }

        /// <summary>
        /// Only the first subscriber starts the loop: it sets GL.Simulating, creates the timer once
        /// with interval 40 for BA.MakeTimer, resets the frame clock and requests the first frame.
        /// The same delegate can be added twice, and it then needs two Stop calls to remove.
        /// </summary>
        public static void StartContinuousRender(Action<double> renderComplete) {
            sRenderCompletes.Add(renderComplete);
            if(sRenderCompletes.Count==1) {//Just started
                GL.Simulating=true;
                if(sTimer==null) {
                    sTimer=BA.MakeTimer(40);
                    sTimer.Tick+=delegate { Redraw(); };
                }
                sTimer.Start();
                sLastFrametime=DateTime.Now;
                Redraw();
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching entry. Simulation and the timer stop only once
        /// the list is empty.
        /// </summary>
        public static void StopContinuousRender(Action<double> renderComplete) {
            sRenderCompletes.Remove(renderComplete);
            if(sRenderCompletes.Count==0 && sTimer!=null) {
                GL.Simulating=false;
                sTimer.Stop();
            }
        }

        /// <summary>
        /// The inverse of PixelToWorld, and it also returns the point unchanged for 3D projections
        /// or when there is no scene. With the 200x100 viewport and 10x10 bound from that example,
        /// world (10,5) gives xScale=yScale=10 and maps back to pixel (200,0).
        /// </summary>
        public static Point2 WorldToPixel(Point2 pt) {
            if(mUIScene==null || mUIScene.Is3DProjection)
                return pt;

            NPoint2 viewport=mUIScene.Viewport;
            Bound2 b2=mUIScene.Bound2;
            Point2f ptMid=b2.Midpoint;
            double dw=b2.Width/2f;
            double dh=b2.Height/2f;
            double dRatio=Math.Max((double)viewport.X,1)/Math.Max((double)viewport.Y,1);
            if(dw/dh>dRatio)
                dh=dw/dRatio;
            else
                dw=dh*dRatio;
            // The same aspect fitting as PixelToWorld, run in reverse; a zero-size bound gets a
            // zero scale instead of dividing by zero.
            double xScale=dw>0 ? viewport.X/(2.0*dw) : 0;
            double yScale=dh>0 ? viewport.Y/(2.0*dh) : 0;
            return new Point2((pt.X-ptMid.X+dw)*xScale,(dh-(pt.Y-ptMid.Y))*yScale);
        }

        /// <summary>
        /// Screen draws to the panel, Buffer returns a Figure, Picking returns the pick colour and
        /// depth buffers, and Null preps the scene without drawing it.
        /// </summary>
        internal enum ERenderTarget {
            Screen,
            Buffer,
            Picking,
            Null
        }
        /// <summary>
        /// Every render starts with shading set to True and Stencil on, so state left behind by the
        /// previous pass does not leak into this one. mRendering is held for the whole call so that
        /// Pick and RenderToScreen can detect re-entry. What EndRender returns is cast by the
        /// callers to a Figure or to a byte and float tuple.
        /// </summary>
        static object Render(Scene scene,NPoint2 viewport,ERenderTarget target) {
            var lp=LuxPanel.It;
            if(lp==null)
                return null;
            mRendering=true;
            Shading=EShading.True;
            Stencil=true;
            GL.IsPicking=(target==ERenderTarget.Picking);
            lp.BeginRender(viewport,target);
            // With no scene, the background falls back to a fixed colour.
            var color=scene?.BgrdColor ?? BA.Clr(0xc8c8d0);
            if(target==ERenderTarget.Picking)
                color=Color32.White;  //Empty space must pick as Null
            GL.ClearColor(color.R,color.G,color.B,color.A);
            GL.ResetToDefaults();
            GL.Clear(EClearBuffers.DepthBuffer|EClearBuffers.ColorBuffer);
            if(scene!=null) {
                scene.Prep(viewport);//Have to do this outside of renderpassone, so that GetRay works
                if(target!=ERenderTarget.Null)
                    scene.Render();
            }
            object ret=lp.EndRender(target);
            GL.IsPicking=false;
            mRendering=false;
            return ret;
        }
        #region Drawing-----------------------------------------------------------------
        #region preliminaries
        /// <summary>
        /// The VModel whose SGNode list receives every node appended by the drawing calls, so it
        /// must be set before drawing starts.
        /// </summary>
        static VModel mDrawee;
        internal static VModel Drawee {set {mDrawee=value;}}
        /// <summary>
        /// Writing a mood only records a Mood node in the Drawee's list; nothing here reads it
        /// back.
        /// </summary>
        public static EMood Mood {set {AppendSGNode(new SGNode { Kind=SGNode.EKind.Mood,Data=value });}}
        #endregion
        #region States
        static ELayer mLayer;
        public static ELayer Layer { 
            get {return mLayer;}
            // Records a Layer node and also switches Linetype to the layer's line type, so a
            // Linetype set before this is overwritten.
            set {
                AppendSGNode(new SGNode { Kind=SGNode.EKind.Layer,Data=value });
                Linetype=UILayers.Get(value).LineType;
                mLayer=value;
            }
        }
        /// <summary>
        /// The colour is captured into each slice when EndDraw runs, not when drawing begins.
        /// </summary>
        static Color32 mColor;
        public static Color32 Color {
            get {return mColor;}
            set {mColor=value;}
        }
        public static bool Antialias;
        static EShading mShading;
        public static EShading Shading {
            get {return mShading;}
            // Wireframe and Glass are derived only when the value actually changes. Setting the
            // same value again leaves any direct edits to those fields in place.
            set {
                if(mShading!=value) {
                    mShading=value;
                    Wireframe=value==EShading.Wireframe;
                    Glass=value==EShading.Glass;
                }
            }
        }
        public static int TwoSided;
        //0 = Front-Back hint.  All "normal" Flux surfaces fall here
        //-1 = Force UNTESSELATED Backfaces
        //+1 = Force TESSELATED Frontfaces.  
        public static bool Lighting;

        public static bool Wireframe;

        public static bool Glass;

        public static bool NoHLR;//No Depth Testing

        /// <summary>
        /// Picks between the continuous and stipple variants of the 2D line and Bezier programs
        /// when Antialias is on.
        /// </summary>
        public static ELType Linetype;

        static short mZLevelAdd;
        public static short ZLevelAdd {
            get {return mZLevelAdd;}
            set {mZLevelAdd=value;}
        }
        #endregion
        /// <summary>
        /// The 10-point strip traces the bottom face, climbs the x1,y1 edge and traces the top
        /// face. The Lines call then adds the other three vertical edges, giving all 12 edges.
        /// NoHLR is set around both calls, so the box is not hidden by depth.
        /// </summary>
        public static void DrawBox(Bound3 b) {
            var x1=b.XMin;
            var x2=b.XMax;
            var y1=b.YMin;
            var y2=b.YMax;
            var z1=b.ZMin;
            var z2=b.ZMax;
            NoHLR=true;
            Draw(EDraw.LineStrip,Geo.P3(x1,y1,z1,x2,y1,z1,x2,y2,z1,x1,y2,z1,x1,y1,z1,x1,y1,z2,x2,y1,z2,x2,y2,z2,x1,y2,z2,x1,y1,z2));
            Draw(EDraw.Lines,Geo.P3(x2,y1,z1,x2,y1,z2,x2,y2,z1,x2,y2,z2,x1,y2,z1,x1,y2,z2));
            NoHLR=false;
        }
        /// <summary>
        /// Draws the four corners as a closed loop.
        /// </summary>
        public static void DrawRectangle(Bound2d b) {
            Draw(EDraw.LineLoop,Geo.P2(b.XMin,b.YMin,b.XMax,b.YMin,b.XMax,b.YMax,b.XMin,b.YMax));
        }

        /// <summary>
        /// The vertex count is taken before the nodes are appended, so the mesh's own indices can
        /// be shifted to where its vertices land in a block that may already hold other geometry.
        /// </summary>
        public static void DrawMesh(Mesh3 mesh) {
            var pgmFill=GetFillProgram(mesh.Wireframe);
            GLArray gla=GetDrawBlock(pgmFill);
            BeginDraw(gla);

            uint uOffset=(uint)gla.VertexCount;
            mesh.Nodes.ForEach(a => gla.AddPosNormal(a.Pos,a.Normal));
            mesh.Indices.ForEach(a => gla.AddIdx((uint)(a+uOffset)));
            EndDraw();

            // Silhouette edges go into a stroke block that uses the fill block as its vertex
            // source, so they reuse the fill block's vertices and the same uOffset.
            // Debug.ShowBendCrash suppresses the edges unless the shading is Wireframe.
            if(Stencil && mShading!=EShading.Off) {
                if(!Debug.ShowBendCrash || mShading==EShading.Wireframe) {//Debug.Showbendcrash bundles shading with wireframe,so the wires crash too
                    var gla2=GetDrawBlock(GetStrokeProgram(),gla);
                    BeginDraw(gla2);
                    foreach((int i0,int i1) in mesh.Silhouette) {
                        gla2.AddIdx((uint)(i0+uOffset));
                        gla2.AddIdx((uint)(i1+uOffset));
                    }
                    gla2.Break();
                    EndDraw();
                }
            }
        }

        /// <summary>
        /// UnpackForRender receives the block's current vertex count, so the indices it writes into
        /// the scratch lists are expected to be absolute already and are added without another
        /// offset.
        /// </summary>
        public static void DrawMesh(CMesh mesh) {
            GLArray gla=GetDrawBlock(GetFillProgram(false));
            BeginDraw(gla);

            mesh.UnpackForRender(sNodes,sTris,sWires,gla.VertexCount);
            sNodes.ForEach(a => gla.AddPosNormal(a));
            sTris.ForEach(a => gla.AddIdx((uint)a));
            EndDraw();

            if(Stencil && mShading!=EShading.Off) {
                if(!Debug.ShowBendCrash || mShading==EShading.Wireframe) {//Debug.Showbendcrash bundles shading with wireframe,so the wires crash too
                    var gla2=GetDrawBlock(GetStrokeProgram(),gla);
                    BeginDraw(gla2);
                    sWires.ForEach(a => gla2.AddIdx((uint)a));
                    gla2.Break();
                    EndDraw();
                }
            }
        }
        /// <summary>
        /// Scratch lists shared by every CMesh draw. They are overwritten by each call, so this
        /// method cannot run twice at the same time.
        /// </summary>
        static List<PosNormal> sNodes=new List<PosNormal>();
        static List<int> sTris=new List<int>();
        static List<int> sWires=new List<int>();

        /// <summary>
        /// The first TriIndices entries of the index array are triangles. The entries after them
        /// are edge runs, and a mesh with no triangle indices draws nothing at all, edges included.
        /// Index16 is used when it is present, otherwise Index32.
        /// </summary>
        public static void DrawMesh(HMesh mesh) {
            if(mesh.TriIndices==0)
                return;
            bool b16=mesh.Index16!=null;

            GLArray gla=GetDrawBlock(GetFillProgram(false));
            BeginDraw(gla);

            uint uOffset=(uint)gla.VertexCount;
            mesh.Nodes.ForEach(a => gla.AddPosNormal(a.Pos,a.Normal));
            if(b16) {
                for(int i=0;i<mesh.TriIndices;++i)
                    gla.AddIdx(mesh.Index16[i]+uOffset);
            } else {
                for(int i=0;i<mesh.TriIndices;++i)
                    gla.AddIdx(mesh.Index32[i]+uOffset);
            }

            EndDraw();

            if(Stencil && mShading!=EShading.Off) {
                if(!Debug.ShowBendCrash || mShading==EShading.Wireframe) {//Debug.Showbendcrash bundles shading with wireframe,so the wires crash too
                    var gla2=GetDrawBlock(GetStrokeProgram(),gla);
                    BeginDraw(gla2);
                    if(b16) {
                        // The maximum value of the index type separates the runs, and each
                        // adjacent pair where neither entry is a separator becomes a line segment.
                        // For example, 5,6,7,sep,8,9 yields 5-6, 6-7 and 8-9. Starting with uPrev
                        // set to the separator keeps the first entry from pairing with anything.
                        ushort uPrev=0xffff;
                        for(int i=mesh.TriIndices;i<mesh.Index16.Length;++i) {
                            ushort ui=mesh.Index16[i];
                            if(uPrev!=0xffff && ui!=0xffff) {
                                gla2.AddIdx(uPrev+uOffset);
                                gla2.AddIdx(ui+uOffset);
                            }
                            uPrev=ui;
                        }
                    } else {
                        uint uPrev=uint.MaxValue;
                        for(int i=mesh.TriIndices;i<mesh.Index32.Length;++i) {
                            uint ui=mesh.Index32[i];
                            if(uPrev!=uint.MaxValue && ui!=uint.MaxValue) {
                                gla2.AddIdx(uPrev+uOffset);
                                gla2.AddIdx(ui+uOffset);
                            }
                            uPrev=ui;
                        }
                    }
                    EndDraw();
                }
            }
        }

        /// <summary>
        /// Nothing is drawn when shading is Off. The program is chosen by primitive type: NoHLR
        /// takes precedence over Glass for the line types, and lines with neither get the plain
        /// antialiased line program.
        /// </summary>
        public static void Draw(EDraw draw,IEnumerable<Point3f> pts) {
            if(mShading==EShading.Off)
                return;
            GLProgram pgm;
            if(draw==EDraw.Points)
                pgm=ShaderLib.Point3;
            else if(draw==EDraw.Triangle)
                pgm=NoHLR ? ShaderLib.Triangle3DNoHLR : ShaderLib.Triangle3D;
            else if(draw==EDraw.Quad)
                pgm=NoHLR ? ShaderLib.Quad3DNoHLR : ShaderLib.Quad3D;
            else if(NoHLR)//Wireframe includes these
                pgm=ShaderLib.AALine3DNoDepthTest;
            else if(Glass)
                pgm=ShaderLib.AABlackGlassLine3D;
            else
                pgm=ShaderLib.AALine3D;
            GLArray gla=GetDrawBlock(pgm);
            BeginDraw(gla);
            switch(draw) {
                case EDraw.LineStrip:
                case EDraw.LineLoop:
                gla.Begin();
                pts.ForEach(a => gla.AddPos(a,true));
                // The argument tells End whether to close the run, which happens only for
                // LineLoop.
                gla.End(draw==EDraw.LineLoop);
                break;
                case EDraw.Lines: {
                        // This flag flips after every point, so Break is called after each second
                        // point, and 4 points become the independent segments 0-1 and 2-3.
                        bool bFirstSecond=true;
                        foreach(var pt in pts) {
                            gla.AddPos(pt,true);
                            bFirstSecond=!bFirstSecond;
                            if(bFirstSecond)
                                gla.Break();
                        }}
                break;
                case EDraw.Points:
                case EDraw.Triangle:
                case EDraw.Quad:
                pts.ForEach(a => gla.AddPos(a,true));
                break;
                default:
                BA.Fatal("Coding Error: Draw not supported in 3D");
                break;
            }
            EndDraw();
        }

        /// <summary>
        /// Unlike the 3D overload, this one ignores Shading. Quad needs at least four points and is
        /// split into the triangles 0-1-2 and 0-2-3.
        /// </summary>
        public static void Draw(EDraw draw,IList<Point2> pts) {
            GLArray gla;
            GLProgram pgm;
            switch(draw) {
                case EDraw.LineStrip:
                case EDraw.LineLoop:
                case EDraw.Lines:
                if(Antialias)
                    pgm=(Linetype==ELType.Continuous ? ShaderLib.AALine2D : ShaderLib.AAStippleLine2D);
                else
                    pgm=ShaderLib.Line2D;
                gla=GetDrawBlock(pgm);
                break;
                case EDraw.Triangle:
                gla=GetDrawBlock(ShaderLib.Triangle2D);
                break;
                case EDraw.Beziers:
                if(Antialias)
                    pgm=(Linetype==ELType.Continuous ? ShaderLib.AABezier2D : ShaderLib.AAStippleBezier2D);
                else
                    pgm=ShaderLib.Bezier2D;
                gla=GetDrawBlock(pgm);
                break;
                case EDraw.Points:
                gla=GetDrawBlock(ShaderLib.Point2D);
                break;
                case EDraw.Quad:
                Draw(EDraw.Triangle,new Point2[] {pts[0],pts[1],pts[2]});
                Draw(EDraw.Triangle,new Point2[] {pts[0],pts[2],pts[3]});
                return;
                default:
                BA.Fatal("Coding Error: Draw not supported in 2D");
                return;
            }
            BeginDraw(gla);
            gla.Begin();
            if(draw==EDraw.Lines) {
                // With Lines, every odd index ends a segment, so points pair up as 0-1, 2-3 and so
                // on.
                for(int i=0;i<pts.Count;++i) {
                    gla.AddPos(pts[i],true);
                    if((i&1)==1)
                        gla.Break();
                }
            } else {
                foreach(var pt in pts)
                    gla.AddPos(pt,true);
            }
            gla.End(draw==EDraw.LineLoop);
            EndDraw();

            // Every 2D triangle is followed by its outline, drawn as a continuous loop whatever
            // the current Linetype, which is restored afterwards.
            if(draw==EDraw.Triangle) {
                var type=Linetype;
                Linetype=ELType.Continuous;
                Draw(EDraw.LineLoop,pts);
                Linetype=type;
            }
        }

        /// <summary>
        /// Narrows the points to Point3f and forwards them to the float overload.
        /// </summary>
        public static void Draw(EDraw draw,IEnumerable<Point3> pts) {Draw(draw,pts.Select(a => (Point3f)a));}

        /// <summary>
        /// The radius is multiplied by BA.DPIScale and sent as a per-vertex float next to the
        /// position.
        /// </summary>
        public static void DrawBillboardCircle(Point3 pt,double radius) {
            GLArray gla=GetDrawBlock(ShaderLib.BillboardCircle);
            radius*=BA.DPIScale;
            BeginDraw(gla);
            gla.AddPos(pt);
            gla.AddF((float)radius);
            EndDraw();
        }

        public static void DrawBillboardEllipse(Point3 pt,double radius) {
            GLArray gla=GetDrawBlock(ShaderLib.BillboardEllipse);
            radius*=BA.DPIScale*1.5f;//To visualize +ellipses, draw bigger
            BeginDraw(gla);
            gla.AddPos(pt);
            gla.AddF((float)radius);
            EndDraw();
        }

        /// <summary>
        /// Each marker vertex carries its position, a DPI-scaled radius, the unscaled spacing and
        /// the marker kind as a ushort.
        /// </summary>
        public static void DrawPointMarker(Point2 pt,float radius,float space,EPointMarker2D marker=EPointMarker2D.Circle) {
            GLArray gla=GetDrawBlock(ShaderLib.PointMarker);
            radius*=BA.DPIScale;
            BeginDraw(gla);
            gla.AddPos(pt);
            gla.AddF(radius);
            gla.AddF(space);
            gla.AddS((ushort)marker);
            EndDraw();
        }

        public static void DrawPointMarkers(IEnumerable<Point2> pts,float radius,float space,EPointMarker2D marker) {
            GLArray gla=GetDrawBlock(ShaderLib.PointMarker);
            radius*=BA.DPIScale;
            BeginDraw(gla);
            foreach(var pt in pts) {
                gla.AddPos(pt);
                gla.AddF(radius);
                gla.AddF(space);
                gla.AddS((ushort)marker);
                // Each marker is broken off into its own primitive, so the markers are not joined
                // to one another.
                gla.Break();
            }
            EndDraw();
        }

        /// <summary>
        /// Only the size is scaled by DPI. The angle and the available space pass through as given.
        /// </summary>
        public static void DrawCosmeticArrow(Point2 pt,double angle,double size,double spaceAvailable) {
            GLArray gla=GetDrawBlock(ShaderLib.ArrowHead2D);
            size*=BA.DPIScale;
            BeginDraw(gla);
            gla.AddPos(pt);
            gla.AddF((float)angle);
            gla.AddF((float)size);
            gla.AddF((float)spaceAvailable);
            EndDraw();
        }

        /// <summary>
        /// With strip set, consecutive points pair up as 0-1, 1-2 and so on, so 5 points give 4
        /// arrows. Otherwise the pairs are disjoint, 0-1 and 2-3, which gives 2 arrows for the same
        /// 5 points.
        /// </summary>
        public static void DrawCosmeticArrows(IList<Point2> pts,bool strip=true) {
            GLArray gla=GetDrawBlock(ShaderLib.ArrowHead2DOnLine);
            BeginDraw(gla);
            int inc=strip ? 1 : 2;
            for(int i=0,iTo=pts.Count-1;i<iTo;i+=inc) {
                gla.AddPos(pts[i]);
                gla.AddPos(pts[i+1]);
                gla.Break();
            }
            EndDraw();
        }

        /// <summary>
        /// One arrow per segment, placed at the fractional position segPositionlie along it, with
        /// the segment's slope there. A third of the segment's length is passed as the space the
        /// arrow has available.
        /// </summary>
        public static void DrawCosmeticArrows(Pline pline,double size,double segPositionlie=0.5) {
            size*=BA.DPIScale;
            var gla=GetDrawBlock(ShaderLib.ArrowHead2D);
            BeginDraw(gla);
            pline.Segs.ForEach(a => {
                gla.AddPos(a.GetPointAt(segPositionlie));
                gla.AddF((float)a.GetSlopeAt(segPositionlie));
                gla.AddF((float)size);
                gla.AddF((float)(a.Length/3));
                gla.Break();
            });
            EndDraw();
        }

        public static void DrawBillboardText(string text,Point3 pt,float size=16) {
            DrawBillboardText(text,pt,new NPoint2(0,0),size);
        }

        /// <summary>
        /// The glyphs are laid out at a fixed advance of one size each and centred on the point.
        /// For example, "AB" at size 16 and DPI scale 1 starts at x=-16 and then 0, at y=-16 plus
        /// the offset, with a zScale of 1.
        /// </summary>
        public static void DrawBillboardText(string text,Point3 pt,NPoint2 offset,float size) {
            GLArray gla=GetDrawBlock(Antialias ? ShaderLib.Billboard : ShaderLib.BillboardHard);
            BeginDraw(gla);
            size*=BA.DPIScale;
            float zScale=size/16f;
            float xa=-(text.Length*size)/2+offset.X;
            float ya=-size+offset.Y;
            foreach(char ch in text) {
                gla.AddChar(pt,xa,ya,zScale,ch);
                xa+=size;
            }
            EndDraw();
        }

        /// <summary>
        /// Three decal slots, each caching its file name, pixel size and texture name. A slot
        /// outside 0..2 indexes past these arrays.
        /// </summary>
        static readonly string[] sDecal=new string[3];
        static readonly int[] sDecalCX=new int[3];
        static readonly int[] sDecalCY=new int[3];
        static readonly int[] sDecalTex=new int[3];
        public static void DrawDecal(string file,CoordSystem cs,double scale,int slot=0) {
            // The image is decoded and uploaded again only when the slot's file changes. Slot n is
            // bound to texture unit Texture3+n.
            if(file!=sDecal[slot]) {
                GL.ActiveTexture(ETexUnit.Texture3+slot);
                int iTex=sDecalTex[slot];
                if(iTex==0)
                    sDecalTex[slot]=iTex=GL.GenTexture();
                GL.BindTexture(ETexTarget.Texture2D,iTex);
                // An unpack alignment of 1 matches rows that are tightly packed at w*4 bytes.
                GL.PixelStore(EPixelStoreParam.UnpackAlignment,1);
                using(var stream=BA.OpenRead(file)) {
                    var ms=new System.IO.MemoryStream(StreamExtensions.ReadAllBytes(stream));
                    var bmp=new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource=ms;
                    bmp.CacheOption=BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    if(bmp.CanFreeze)//Allows it to work with multiple threads
                        bmp.Freeze();
                    var fc=new FormatConvertedBitmap(bmp,PixelFormats.Bgra32,null,0);
                    int w=fc.PixelWidth;
                    int h=fc.PixelHeight;
                    var bytes=new byte[w*h*4];
                    fc.CopyPixels(bytes,w*4,0);
                    //Convert to Rgba
                    for(int i=0,iTo=bytes.Length;i<iTo;i+=4) {
                        byte b=bytes[i];
                        bytes[i]=bytes[i+2];
                        bytes[i+2]=b;
                    }
                    GL.TexImage2D(ETexTarget.Texture2D,0,EPixelInternalFormat.Rgba,w,h,0,EPixelFormat.Rgba,EPixelType.UnsignedByte,bytes);
                    GL.TexParameter(ETexTarget.Texture2D,ETexParam.TextureWrapS,EParamValue.ClampToEdge);
                    GL.TexParameter(ETexTarget.Texture2D,ETexParam.TextureWrapT,EParamValue.ClampToEdge);
                    GL.TexParameter(ETexTarget.Texture2D,ETexParam.TextureMagFilter,EParamValue.Linear);
                    GL.TexParameter(ETexTarget.Texture2D,ETexParam.TextureMinFilter,EParamValue.Linear);
                    sDecalCX[slot]=w;
                    sDecalCY[slot]=h;
                    sDecal[slot]=file;
                }
            }
            var pgm=slot==1 ? ShaderLib.Decal2 : slot==2 ? ShaderLib.Decal3 : ShaderLib.Decal;
            var drawBlock=GetDrawBlock(pgm);
            BeginDraw(drawBlock);
            // The quad is the image's pixel size times scale, centred on cs.Org in the cs X/Y
            // plane. The corners run pb, pc, pd, pa from the low corner, and the texture's V
            // coordinate is 1 at pb and pc and 0 at pd and pa.
            double dx=sDecalCX[slot]*scale;
            double dy=sDecalCY[slot]*scale;
            var pb=cs.Org-cs.VecX*(dx/2)-cs.VecY*(dy/2);
            var pc=pb+cs.VecX*dx;
            var pd=pc+cs.VecY*dy;
            var pa=pb+cs.VecY*dy;
            var vNormal=(Vector3h)(Vector3f)cs.VecZ;
            drawBlock.AddIdx(drawBlock.AddPosNormal((Point3f)pb,vNormal));
            drawBlock.AddPos(Geo.P2(0,1),false);
            drawBlock.AddIdx(drawBlock.AddPosNormal((Point3f)pc,vNormal));
            drawBlock.AddPos(Geo.P2(1,1),false);
            drawBlock.AddIdx(drawBlock.AddPosNormal((Point3f)pd,vNormal));
            drawBlock.AddPos(Geo.P2(1,0),false);
            drawBlock.AddIdx(drawBlock.AddPosNormal((Point3f)pa,vNormal));
            drawBlock.AddPos(Geo.P2(0,0),false);
            EndDraw();
        }

        /// <summary>
        /// Runs of straight segments are joined into one line run each, and a curved segment ends
        /// the current run. All curves are then drawn in a second block using a Bezier program.
        /// </summary>
        public static void DrawPline(Pline pline) {
            if(pline==null)
                return;
            bool bBreak=false;
            GLArray gla;
            GLProgram pgm;
            if(Antialias)
                pgm=(Linetype==ELType.Continuous ? ShaderLib.AALine2D : ShaderLib.AAStippleLine2D);
            else
                pgm=ShaderLib.Line2D;
            BeginDraw(gla=GetDrawBlock(pgm));
            foreach(var seg in pline.Segs) {
                if(seg.IsCurved) {
                    gla.Break();
                    bBreak=false;
                    continue;
                }
                // The start point is added only at the beginning of a run, because every later
                // segment shares its start with the previous segment's end.
                if(!bBreak) {
                    bBreak=true;
                    gla.AddPos(seg.A);
                }
                gla.AddPos(seg.B);
            }
            gla.Break();
            EndDraw();
            if(pline.HasCurves) {
                if(Antialias)
                    pgm=(Linetype==ELType.Continuous ? ShaderLib.AABezier2D : ShaderLib.AAStippleBezier2D);
                else
                    pgm=ShaderLib.Bezier2D;
                BeginDraw(gla=GetDrawBlock(pgm));
                var l=new List<Point2>();
                foreach(var seg in pline.Segs) {
                    if(seg.IsCurved) {
                        l.Clear();
                        seg.ToBeziers(l);
                        // When GL.IsVM is set, each group of four control points is sampled on the
                        // CPU as a cubic Bezier in steps of t=0.1. The float step may end just
                        // short of t=1, so the last control point is appended when the final
                        // sample differs from it.
                        if(GL.IsVM) {
                            const float DIV=0.1f;
                            List<Point2> pts=new List<Point2>();
                            for(int i=0;i<l.Count;i+=4) {
                                for(float t=0;t<=1;t+=DIV) {
                                    double dSqr1=Math.Pow(1-t,3);
                                    double dSqr2=3*t*Math.Pow(1-t,2);
                                    double dSqr3=3*Math.Pow(t,2)*(1-t);
                                    double dSqr4=Math.Pow(t,3);
                                    double dX=l[i].X*dSqr1+l[i+1].X*dSqr2+l[i+2].X*dSqr3+l[i+3].X*dSqr4;
                                    double dY=l[i].Y*dSqr1+l[i+1].Y*dSqr2+l[i+2].Y*dSqr3+l[i+3].Y*dSqr4;
                                    pts.Add(new Point2(dX,dY));
                                }
                            }
                            if(l.Last()!=pts.Last())
                                pts.Add(l.Last());
                            l=pts;
                        }
                        foreach(var p in l)
                            gla.AddPos(p);
                        gla.Break();
                    }
                }
                EndDraw();
            }
        }

        /// <summary>
        /// Only the start point of each segment is mapped into the cs plane, so arcs show as
        /// chords, and the run is closed when the pline is closed.
        /// </summary>
        public static void DrawPline(Pline pline,CoordSystem cs,bool depthTest=false) {
            var matrix=Matrix3.To(cs.Org,cs.VecX,cs.VecY);
            GLArray gla;
            BeginDraw(gla=GetDrawBlock(depthTest ? ShaderLib.AALine3D : ShaderLib.AALine3DNoDepthTest));
            gla.Begin();
            foreach(var seg in pline.Segs) {
                var segA=seg.A;
                gla.AddPos((Point3f)(Geo.P3(segA.X,segA.Y,0)*matrix));
            }
            gla.End(pline.IsClosed);
            EndDraw();
        }

        public static void DrawSpline(Spline2 spline) {
            Draw(EDraw.LineStrip,spline.DiscretizeLineBounded(0.05));
        }

        /// <summary>
        /// Draws the pline and then a triangle head at the end of the last segment. The head's
        /// direction is sampled at least halfway along that segment: with size 2 and a segment
        /// length of 10 it is sampled at 0.9. The base sits size back from the tip and spans size/4
        /// on each side.
        /// </summary>
        public static void DrawArrow(Pline p,double size) {
            if(p.Count>0) {
                DrawPline(p);
                var seg=p[p.Count-1];
                var b=seg.B;
                double dAt=Math.Max(1-size/(2*seg.Length),0.5);
                double dSlope=seg.GetSlopeAt(dAt);
                var pt=b.RadialMove(-size,dSlope);
                var ptUp=pt.RadialMove(size/4.0,dSlope+Math.PI/2);
                var ptDn=pt.RadialMove(size/4.0,dSlope-Math.PI/2);
                Draw(EDraw.Triangle,new Point2[] {b,ptUp,ptDn});
            }
        }

        /// <summary>
        /// TwoCircles is drawn as two concentric circles, the second at half scale. Other shapes
        /// are cloned before scaling, so the cached marker shapes are never changed.
        /// </summary>
        public static void DrawMarker(EMarker2D marker,CoordSystem cs,double scale,bool depthTest=false) {
            if(marker==EMarker2D.TwoCircles) {
                DrawMarker(EMarker2D.Circle,cs,scale,depthTest);
                DrawMarker(EMarker2D.Circle,cs,scale/2,depthTest);
                return;
            }
            var m=Matrix2.Scaling(scale);
            var pl=GetMarker(marker).Clone().Xform(m);
            DrawPline(pl,cs,depthTest);
        }

        /// <summary>
        /// The indices are shifted by the block's vertex count, as in DrawMesh.
        /// </summary>
        public static void FillMesh(Mesh2 mesh,bool pickable=false) {
            GLArray gla;
            BeginDraw(gla=GetDrawBlock(pickable ? ShaderLib.FlatFill2DPickable : ShaderLib.FlatFill2D));
            uint uOff=(uint)gla.VertexCount;
            foreach(var pt in mesh.Pts)
                gla.AddPos(pt,false);
            foreach(int i in mesh.Indices)
                gla.AddIdx((uint)(i+uOff));
            EndDraw();
        }

        /// <summary>
        /// A discretize value of 0 means the default step of 0.25. The discretized points are
        /// tessellated into triangles, and the indices are offset into the block.
        /// </summary>
        public static void FillPline(Pline pline,double discretize=0) {
            if(discretize==0)
                discretize=0.25;
            var gla=GetDrawBlock(ShaderLib.Triangle2D);
            BeginDraw(gla);

            var l=pline.Discretize(discretize,3).ToList();//Preserve topology
            var indices=Tess2D.Tesselate(l);
            int iOffset=gla.VertexCount;
            foreach(var pt in l)
                gla.AddPos(new Point2f(pt.X,pt.Y));
            foreach(int i in indices)
                gla.AddIdx((uint)(iOffset+i));
            EndDraw();
        }
        #region Utilities for Drawing

        /// <summary>
        /// Walks to the tail of the Drawee's node list and links the new node there, so nodes stay
        /// in call order. A null Drawee will throw here.
        /// </summary>
        static void AppendSGNode(SGNode node) {
            if(mDrawee.Nodes==null)
                mDrawee.Nodes=node;
            else {
                var sg=mDrawee.Nodes;
                for(;;) {
                    if(sg.Next==null) {
                        sg.Next=node;
                        break;
                    }
                    sg=sg.Next;
                }
            }
        }

        static Pline[] sMarker;
        /// <summary>
        /// Built once on first use as an array indexed by EMarker2D. Some shapes are rotated clones
        /// of others.
        /// </summary>
        static Pline GetMarker(EMarker2D marker) {
            if(sMarker==null) {
                sMarker=new Pline[12];
                sMarker[(int)EMarker2D.CrossSolid]=new Pline("M4,1R1H-8V1L-2,-2L2,-2V1H3V-3H-1L2,-2L2,2H-1V3H3V-1L2,2L-2,2Z");//Pts at +-4
                sMarker[(int)EMarker2D.CrossCircled]=new Pline("M4,1R1H-3V3H1L-2,2L-2,-2H1V-3H-3V1L-2,-2L2,-2V1H3V-3H-1L2,-2L2,2H-1V3H3V-1L2,2L-2,2Z");
                sMarker[(int)EMarker2D.Arrow90]=new Pline("M4,1R1H-8V1L-2,-2L2,-2V1H8V-1L2,2L-2,2Z");
                sMarker[(int)EMarker2D.Arrow45]=new Pline("M4,1R1H-5V-2H5V-1L2,2L-2,2Z");
                sMarker[(int)EMarker2D.Arrow135]=sMarker[(int)EMarker2D.Arrow45].Clone().Rotate(Math.PI);
                sMarker[(int)EMarker2D.CrossHatch]=new Pline("M1,1R1V3H-2V-3H-3V-2H3V-3H2V3H3V2Z");
                sMarker[(int)EMarker2D.Diamond]=sMarker[(int)EMarker2D.CrossHatch].Clone().Rotate(Math.PI/4);
                sMarker[(int)EMarker2D.Diag5p]=new Pline("M-1,0H0V-1H4V-2L6,0L4,2V1H1V3H2L1,4H2L0,6L-2,4H-1L-2,3H-1Z").Move(1,1);
                sMarker[(int)EMarker2D.Star5]=new Pline("M-3.397,-3.693L0,-1.732L3.397,-3.693L4.397,-1.961L1,0V3.923H-1V0L-4.397,-1.961Z");
                sMarker[(int)EMarker2D.Circle]=Pline.MakeCircle(Point2.Zero,3).DiscretizeP(0.05);
                sMarker[(int)EMarker2D.Diamond45]=new Pline("M1,4R1H1L-2,2L-2,-2,H1V-8H-1L2,-2L2,2H-1Z");
            }
            return sMarker[(int)marker];
        }

        static GLSlice mGASNow;

        /// <summary>
        /// A slice starts at the array's current position for the current Drawee. Calling BeginDraw
        /// again before EndDraw throws.
        /// </summary>
        static void BeginDraw(GLArray array) {
            if(mGASNow!=null)
                throw new CodingError(12);
            mGASNow=new GLSlice(array,mDrawee);
        }
        /// <summary>
        /// The slice's count is the number of indices added since BeginDraw, and its colour is the
        /// current Color. A slice with no indices adds no node.
        /// </summary>
        static void EndDraw() {
            if(mGASNow==null)
                throw new CodingError(13);
            var gla=GLArray.All[mGASNow.ArrayId];
            mGASNow.Count=gla.IdxCount-mGASNow.Start;
            mGASNow.Color=mColor;
            if(mGASNow.Count>0) {
                AppendSGNode(new SGNode { Data=mGASNow,Kind=SGNode.EKind.Geometry });
            }
            mGASNow=null;
        }

        /// <summary>
        /// The order of precedence is: no fill for wireframe or shading Off, then Glass, then the
        /// lit programs chosen by TwoSided, and flat fill when Lighting is off.
        /// </summary>
        static GLProgram GetFillProgram(bool wireframe=false) {
            if(Wireframe || wireframe || mShading==EShading.Off)
                return ShaderLib.NoFill;
            if(Glass)
                return ShaderLib.ADSGlassFill;
            return Lighting
                ? (TwoSided==-1 ? ShaderLib.ADS2SideReverseFill : TwoSided==1 ? ShaderLib.ADS2SideFill : ShaderLib.ADSFill)
                : ShaderLib.FlatFill;
        }

        /// <summary>
        /// When Antialias is on, ColorStencil takes precedence over Glass. When it is off, only
        /// ColorStencil chooses between the coloured and the black line program.
        /// </summary>
        static GLProgram GetStrokeProgram() {
            if(Antialias) {
                if(ColorStencil)
                    return ShaderLib.AAColorLine3D;
                if(Glass)
                    return ShaderLib.AABlackGlassLine3D;
                return ShaderLib.AABlackLine3D;
            }
            return ColorStencil ? ShaderLib.ColorLine3D : ShaderLib.BlackLine3D;
        }

        /// <summary>
        /// Index of the block returned most recently, tried first to save the scan.
        /// </summary>
        static int iLastGet=-1;
        /// <summary>
        /// A block can be reused when it has the same program, its data has not yet moved to the
        /// GPU, and its vertex source is either unset on one side or the same. The search runs from
        /// the newest block, and a new block is made when none fits.
        /// </summary>
        static GLArray GetDrawBlock(GLProgram pgm,GLArray vertexSrc=null) {
            if(iLastGet>=0 && iLastGet<GLArray.All.Count) {
                var glaRet=GLArray.All[iLastGet];
                if(glaRet!=null && glaRet.Pgm==pgm && !glaRet.DataMovedToGPU) {
                    if(vertexSrc==null || glaRet.VertexSrc==null || glaRet.VertexSrc==vertexSrc)
                        return glaRet;
                }
            }
            for(int i=GLArray.All.Count-1;i>=0;--i) {
                var gla=GLArray.All[i];
                if(gla!=null && gla.Pgm==pgm && !gla.DataMovedToGPU) {
                    if(vertexSrc==null || gla.VertexSrc==null || gla.VertexSrc==vertexSrc) {
                        iLastGet=i;
                        return GLArray.All[i];
                    }
                }
            }
            return new GLArray(pgm) {VertexSrc=vertexSrc};
        }
        #endregion
        #endregion
    }
}
