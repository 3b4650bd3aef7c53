using Flux.Hula;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Flux
{
public class HoopsReader
   {
   static readonly HashSet<string> mExtensions = new
   (){
      ".sat", ".sab", ".iam", ".ipt", ".dlv", 
      ".exp", ".model", ".session", ".catdrawing",
      ".catpart", ".catproduct",".catshape", ".cgm", ".3dxml",
      ".arc",
      ".mf1",
      ".unv",          // I-deas/NX universal file
      ".pkg", ".ifc",
      ".ifczip",
      ".x_t", ".x_b",  // Parasolids
      ".xmt", ".xmt_txt",
      ".ht", ".pdf",
      ".prc",
      // K ----- Creo ----- M
      ".asm", ".neu", ".prt", ".xas", ".xpr", ".rdm",
      ".par", ".pwd",
      ".psm",
      ".sldasm", ".sldprt",
      ".stp",         // STEP
      ".step",
      ".stp.z",
      ".u3d", ".vda", ".vrml",
      ".wrl",
      ".igs", ".iges",
      ".jt",
      ".stpz", ".stpx", ".stpxz",
   };

   private bool mAborted, mFinished;
   private static int gLoading;
   private CancellationToken mCancel;
   private readonly Dictionary<string, object> mKeys;
   private readonly string mFile;
   private readonly int[] maFilter;
   private ETessLOD mLOD = ETessLOD.OGL;
   private int mUIDNext = 1;
   private readonly Dictionary<IntPtr,uint> mHEdge = new();
   private readonly Dictionary<ulong, Block3> mBlockMap = new();
   private readonly List<Entity3> mEntities = new();
   private readonly List<E3Insert> mInserts = new();
   private readonly Stack<string?> mMatlStack = new();
   private readonly HashSet<string> mMaterials = new ();
   private readonly Stack<Dictionary<string, string>> mPropStack = new();
   private readonly Hoops H = new Hoops();
   private Matrix3 mXfm = Matrix3.Identity;
   private readonly Stack<Matrix3> mXfmStack = new();
   private double mTessScale = 1;
   private readonly Color32 mColor = Color32.Nil;

   /// <summary>
   /// HoopsReader loads CAD data from a CAD model file using the Hoops 3d
   /// toolkit, and stores them as FLUX surface data in Model3, as well as
   /// misc data in the keys.
   /// </summary>
   /// <param name="file">Full path to the file to load.</param>
   /// <param name="keys">Key value pairs for tags to be added.</param>
   public HoopsReader(string file, Dictionary<string, object>? keys = null)
      {
      mFile = file;
      mKeys = keys ?? new();
      mKeys["Name"] = Path.GetFileNameWithoutExtension(file);
      maFilter = Debug.GetInts("HoopsFilter");
         
      if(H.GetVersion() != "24.3")
         {
         // License later than 2021_32 requires Hoops 24.3 to read .stpz files!
         BA.Fatal("Incorrect Hoops version");
         }
      }


   /// <summary>
   /// The Hoops attributes are too imprecise to match OMGD exactly, but they
   /// are usable for first guessing transforms etc., in which case there won't
   /// be any tessellation. In particular the attribute value for sphere
   /// says 2.1250000000000324009 for 2.125, so rings in OMGD will be distorted
   /// and skewed.
   /// </summary>
   public bool OnlyTessellation { get; set; } = false;


   public bool NoTessellation { get; set; } = false;


   /// <summary>
   /// Whether the Brep should have gaps along edges, or be sewn together.
   /// </summary>
   public bool SewBrep { get; set; }= false;


   public ETessLOD LOD { set => mLOD = value; }

   /// <summary>
   /// The file checked may or may not end with the right filetype.
   /// </summary>
   public static bool CanReadFile(string file)
      {
      // Checks run on the lowercased name; Creo-style names with numeric suffixes such as .prt.3
      // are accepted by the substring check.
      file = file.ToLower();
      string ext = Path.GetExtension(file);
      if(ext is ".igs" or ".iges")
         return FX.IO.IGESviaHOOPS;
      if(mExtensions.Contains(ext))
         return true;
      if(file.EndsWith(".fx"))
         return false;
      if(file.Contains(".prt.") || file.Contains(".asm."))
         return true;
      return false;
      }


   public static int Convert(string infile, string outfile, bool sew)
      {
      var H = new Hoops();
      return H.Convert(infile, outfile, sew);
      }


   private void Abort()
      {
      // Abort may come from the cancellation callback on another thread; once the load has
      // finished it does nothing.
      if(mFinished)
         return;
      mAborted = true;// Can be called async!
      H.Abort();
      mFinished = true;
      }


   //
   // Top-level loader.
   //

   public Model3? Load()
      {
      // Only one load runs at a time across all readers; a later caller keeps pumping messages
      // until it takes the static flag once the earlier load clears it.
      while(Interlocked.CompareExchange(ref gLoading, 1, 0) != 0)
         Hub.MessagePump();
      try
         {
         string file = mFile;
         bool deleteFile = false;
         // A path that only the application's own file access can read is copied to a local file
         // first, and the copy is deleted once the model is read.
         if(!File.Exists(mFile) && BA.ExistsRead(mFile))
            {
            file = FX.DataDir + "/" + Path.GetFileName(mFile);
            byte[] bytes;
            using(Stream stream = BA.OpenRead(mFile))
               bytes = stream.ReadAllBytes();
            File.WriteAllBytes(file, bytes);
            deleteFile = true;
            }
         IntPtr pModel = H.LoadModel(file, false, SewBrep, false);
         // The model is sewn when Trim is permitted or when the analyzer finds it is not
         // connected.
         if(Permit.Trim || !new HXAnalyzer().Connected(H, pModel))
            {
            pModel = H.SewModel(pModel);   
            if(BA.DeveloperMC && Permit.Trim)
               FX.Out(EOut.Chatter, "Surface model " + Path.GetFileName(mFile) + " sewn");
            }
         Model hModel = H.GetModel(pModel);
         if(deleteFile)
            BA.DeleteFile(file);
         
         double unit = 1;
         if(hModel.UnitFromCad)
            unit = hModel.Unit;
         switch(hModel.Modeler)
            {
            case Model.EModeler.ACIS:
            case Model.EModeler.InventorIPT:
            case Model.EModeler.NXJT:
            case Model.EModeler.ACIS_SAB:
               // These modelers give lengths in metres, so geometry is scaled by 1000 while meshes
               // are pre-scaled by 1e-3 through mTessScale.
               unit *= 1000;
               mTessScale = 1e-3;
               break;
            case Model.EModeler.STEP:
               // STEP always uses a factor of 10, whatever unit the file states.
               unit = 10;
               break;
            default:
               break;
            }
         if(!unit.EQ(1))
            mXfm = Matrix3.Scaling(unit);

         mKeys["SrcFilename"] = mFile;
         mKeys["Src3D"] = true;
         mKeys["SrcTimestamp"] = FX.GetFileTime(mFile);
         mKeys["SrcSystem"] = hModel.Modeler.ToString();
         if (!mAborted)
            {
            CAttributes eCreator = H.CreateCAttributes();
            foreach(IntPtr pProduct in hModel.Products)
               LoadProduct(pProduct, eCreator);
            H.DeleteCAttributes(eCreator);
            }
         H.DeleteModel(pModel);
         }
      finally
         {
         Interlocked.Exchange(ref gLoading, 0);
         }

      string? materialFirst = null;
      // Prefer the first material name the material library recognizes, else any name found, else
      // NONE.
      foreach(string m in mMaterials)
         {
         var matl = Material.Find(m, true);
         if(matl != null)
            {
            materialFirst = m;
            break;
            }
         }
      mKeys["MatlName"] = materialFirst ?? mMaterials.FirstOrDefault() ?? "NONE";

      var model = new Model3();
      // An aborted load returns null only after the global loading flag has been cleared.
      if(mAborted)
         return null;

      // Inserts whose blocks are empty are dropped. A single remaining insert is flattened into
      // the model with its transform applied; otherwise inserts keep their transform, with the
      // translation scaled by mTessScale.
      mInserts.RemoveIf(a => a.Block.Ents.Length == 0);
      if(mInserts.Count == 1)
         {// if there is only one insert, splat it.
            E3Insert eins = mInserts[0];
            Block3 block = eins.Block;
            block.Ents.ForEach(a => a.Xform(eins.Xfm));
            model.Entities.AddRange(block.Ents.Select(Entity3.Simplify));
            }
      else
         {
         foreach(E3Insert ei in mInserts)
            {
            Matrix3 xfm = ei.Xfm;
            xfm.DX *= mTessScale;
            xfm.DY *= mTessScale;
            xfm.DZ *= mTessScale;
            ei.Xfm = xfm;
            }
         model.Entities.AddRange(mInserts);
         }

      mFinished = true;
      return model;
      }

   public Task<Model3?> LoadAsync(CancellationToken cancel)
      {
      mCancel = cancel;
      mCancel.Register(Abort);
      return Task.Factory.StartNew(Load, cancel);
      }


   //
   // Collect entities.
   //
   private Surface AddSurfaceToModel(Surface surf, bool iSimplify = true)
      {
      // The UID advances for every surface, even ones the filter skips, so UIDs stay stable while
      // the filter changes.
      if(maFilter == null || maFilter.Contains(mUIDNext))
         {
         if(iSimplify)
            surf = surf.GetSimplified(0.01);
         mEntities.Add(new E3Surface(surf) 
                     { Color = mColor, UID=mUIDNext, IsSimplified=true});
         }  
      ++mUIDNext;
      return surf;
      }

   private static void AddTri(List<int> tris,
                        uint norma, uint coorda,
                        uint normb, uint coordb,
                        uint normc, uint coordc)
      {
      // Triangles are stored as alternating coordinate and normal vertex indices, while the
      // arguments arrive normal-first as they sit in the tessellation data.
      tris.Add((int)coorda/3);
      tris.Add((int)norma/3);
      tris.Add((int)coordb/3);
      tris.Add((int)normb/3);
      tris.Add((int)coordc/3);
      tris.Add((int)normc/3);
      }


   //
   // Here be Loaders!
   //
   private Curve3 LoadCircle(IntPtr pCircle, bool keepParametrization)
      {
      Circle crcl = H.GetCircle(pCircle);
      return Parametrized(new Arc3(LoadCS(ref crcl.Xfm),
                           crcl.Radius), ref crcl.Param, keepParametrization);
      }


   private void LoadCoEdge(IntPtr pCoEdge, out Curve3? curve3D, out Curve3? curveUV)
      {
      CoEdge ce = H.GetCoEdge(pCoEdge);
      uint id = SwizzleHEdge(ce.This);
      if(Valid(ce.UVCurve))
         {
         curveUV = LoadCurve(ce.UVCurve, false);
         curveUV.IsUVCurve = true;
         // An orientation of 0 means the coedge runs against its curve, so the copy is reversed.
         if(ce.OrientationUV == 0)
            curveUV.Flip();
         curveUV.EdgeId = id;
         }
      else 
         curveUV = null;

      curve3D = LoadEdge(ce.Edge);
      if(curve3D != null)
         {
         curve3D.EdgeId = id;
         if(ce.Orientation == 0)
            curve3D.Flip();
         }

      // A zero neighbor means no partner edge; when there is one, its swizzled id becomes the pair
      // id so the two sides of a shared edge can be matched.
      if(ce.Neighbor != IntPtr.Zero) // Circle edges in a trim has itself as neighbor!
         {
         uint id2 = SwizzleHEdge(ce.Neighbor);
         if(curve3D != null)
            curve3D.PairId = id2;
         if(curveUV != null)
            curveUV.PairId = id2;
         }
      }


   /// <summary>
   /// We swizzle the big HOOPS uints into small uints that we can then
   /// send as integers to WebGL, as its temporary storage only use floats
   /// for UV-data.
   /// </summary>
   private uint SwizzleHEdge(IntPtr hEdge)
      {
      uint id;
      // Ids are handed out densely from 1 in the order edges are first seen; the same handle
      // always maps to the same id within one reader.
      if(!mHEdge.TryGetValue(hEdge, out id))
         mHEdge.Add(hEdge, id = (uint)(mHEdge.Count + 1));
      return id;
      }


   private Surface LoadCone(IntPtr pCone)
      {
      var cone = H.GetCone(pCone);
      return Parametrized(new Cone(LoadCS(ref cone.Xfm), cone.Radius, cone.SemiAngle), ref cone.Param);
      }


   private static CoordSystem LoadCS(ref Transform hcs)
      {
      // A zero behavior is taken as the identity frame; origin and axes are read only when their
      // option bits are set.
      if(hcs.Behavior == 0)
         return CoordSystem.World; // Init state -- World is Identity matrix.

      var cs = CoordSystem.World;
      if((hcs.Behavior & Transform.Option.Origin) != 0)
         cs.Org = P3(hcs.Org);
      if((hcs.Behavior & 2) != 0)
         {
         cs.VecX = V3(hcs.XAxis);
         cs.VecY = V3(hcs.YAxis);
         }
      return cs;
      }


   private Curve3 LoadCurve(IntPtr pCurve, bool keepParametrization)
      {
      var eCurve = H.GetCurveType(pCurve);
      Curve3 ret;
      switch(eCurve)
         {
         case ECurve.LINE:    ret = LoadLine(pCurve, keepParametrization);      break;
         case ECurve.CIRCLE:ret= LoadCircle(pCurve, keepParametrization);    break;
         case ECurve.NURB: ret = LoadNurbCurve(pCurve, false);      break;
         case ECurve.ELLIPSE: ret = LoadEllipse(pCurve, keepParametrization);    break;
         case ECurve.UNMANAGED:ret = new ProxyCurve();    break;

         case ECurve.HYPERBOLA:case ECurve.PARABOLA:
         case ECurve.POLYLINE: case ECurve.POLYNURB:
         case ECurve.POLYCIRCLE:case ECurve.DEFINED:
            // Coerce from analytic types that we don't support.
            ret = LoadNurbCurve(pCurve, true);
            break;

         default:
            throw new NotImplementedException("Unimplemented curve " + eCurve);
         }
      return ret;
      }


   private Surface LoadCylinder(IntPtr pCylinder)
      {
      Hula.Cylinder cyl = H.GetCylinder(pCylinder);
      return Parametrized(new Cylinder(LoadCS(ref cyl.Xfm), 
                        cyl.Radius), ref cyl.Param);
      }


   /// <summary>
   /// A coedge have up to four sub-curves: Start/End and UV Start/End,
   /// so we cannot simply use the Curve3.Domain to represent the same curve.
   /// </summary>
   private Curve3? LoadEdge(IntPtr pEdge)
      {
      Edge iEdge = H.GetEdge(pEdge);
      if(!Valid(iEdge.Curve))
         return null;
      Curve3 curve = LoadCurve(iEdge.Curve, iEdge.HasTrim);
      // With trim parameters the curve is loaded with its reparametrization kept, the trim range
      // is applied, and only a top-level wrapper is removed again.
      if(iEdge.HasTrim)
         {
         curve.Domain = new TDomain(iEdge.T0, iEdge.T1);
         if(curve is RepaCurve3 rc) // Only top-level
            curve = rc.Curve;
         }
      return curve;
      }



   private Curve3 LoadEllipse(IntPtr pEllipse, bool keepParametrization)
      {
      Ellipse ellipse = H.GetEllipse(pEllipse);
      return Parametrized(new Ellipse3(LoadCS(ref ellipse.Xfm), 
                     ellipse.XRadius, ellipse.YRadius), ref ellipse.Param, keepParametrization);
      }


   private Surface LoadFace(IntPtr pFace, Matrix3? xfm)
      {
      Face face = H.GetFace(pFace);
      Surface surf = LoadSurface(face.Surface);
      if(face.Loops != null)
         {
         if(face.OuterLoop < face.Loops.Length)
            {
            surf.AddContour(LoadLoop(surf, face.Loops[face.OuterLoop]));
            surf.IsOuterTrimAt0 = true;
            }
         for(uint n=0; n < face.Loops.Length; ++n)
            if(n != face.OuterLoop)
               surf.AddContour(LoadLoop(surf, face.Loops[n]));
         }
      else
         throw new NotImplementedException();

      if(surf.Trims == null || surf.Trims.Count == 1)
         surf.IsOuterTrimAt0 = true;
      if(xfm != null && !xfm.IsIdentity)
         surf.Xform(xfm);
      return surf;
      }


   private Curve3 LoadLine(IntPtr pLine, bool keepParametrization)
      {
      Line line = H.GetLine(pLine);
      var tmp = new Line3(P3(line.Org), V3(line.Dir));
      return Parametrized(tmp, ref line.Param, keepParametrization);
      }


   /// <summary>
   /// If there's any UV Curves in the loop, the surface gets glued to this loop.
   /// Hoops have a CoEdge with a 3D and its UV Curve, 
   /// While we need it as separate 3d curves and uv curves in OMGD.
   /// </summary>
   private Contour3 LoadLoop(Surface surface, IntPtr pLoop)
      {
      Loop loop = H.GetLoop(pLoop);
      // A loop can mix coedges that have only UV curves with ones that have 3D curves. As soon as
      // a 3D curve appears, the UV curves already collected are evaluated onto the surface, so the
      // contour never holds both kinds.
      int state = 0; // 0 = Not seen anything yet
                     // 1 = Seen some UVCurves
                     // 2 = Seen a Curve3D

      var ctr = new Contour3();
      foreach(IntPtr pCoEdge in loop.CoEdges)
         {
         LoadCoEdge(pCoEdge, out Curve3? curve3D, out Curve3? curveUV);
         if(curve3D != null)
            {
            if(state == 1)
               {
               Curve3[] curves = ctr.Curves.ToArray();
               ctr.Curves.Clear();
               foreach(Curve3 curve in curves)
                  ctr.AddCurve(surface.Evaluate(curve));
               }
            ctr.AddCurve(curve3D);
            state = 2;
            }
         else if(curveUV != null)
            {
            if(state == 2)
               ctr.AddCurve(surface.Evaluate(curveUV));
            else
               {
               ctr.AddCurve(curveUV);
               state = 1;
               }
            }
         }
      // A loop made only of UV curves is either evaluated to 3D now or marked as a UV contour and
      // left to the trimming code.
      if(state == 1)
         {
         if(Permit.Trim)
            ctr = surface.Evaluate(ctr); // Now state is again 3d.
         else
            ctr.IsUVCurve = true;// otherwise Trim::Make will do it for us (and error)
         }
      ctr.AdjustProxyCurves();
      return ctr;
      }


   private Curve3 LoadNurbCurve(IntPtr pCurve, bool coerce)
      {
      NurbCurve hnrb;
      try
         {
         hnrb = coerce ? H.GetAsNurbCurve(pCurve, 0.01) : H.GetNurbCurve(pCurve);
         }
      catch(HoopsException e)
         {
         // Code -1074 from the library becomes a proxy curve instead of failing the load; any
         // other error is rethrown.
         if(e.Code == -1074)
            return new ProxyCurve();
         else
            throw;
         }

      var pts = new Point3[hnrb.Ctrl.Length];
      for(int i = 0; i < pts.Length; i++)
         pts[i] = P3(hnrb.Ctrl[i]);
      return new NurbCurve3(pts, hnrb.Knots, hnrb.Weights);
      }


   /// <summary>
   /// Control points specify a curve in each of V-directions.
   /// (For Hoops Native, NURBS surface only)
   /// </summary>
   private Surface LoadNurbSurface(IntPtr pSurface, bool coerce)
      {
      Hula.NurbSurface hnubb = coerce ? H.GetAsNurbSurface(pSurface, 0.01) : H.GetNurbSurface(pSurface);
      var pts = new Point3[hnubb.Ctrl.Length];
      for(int i = 0; i < pts.Length; i++)
         pts[i] = P3(hnubb.Ctrl[i]);
      return new NurbSurface(pts, hnubb.UCtl, hnubb.UKnots, hnubb.VKnots, hnubb.Weights);
      }


   private Plane LoadPlane(IntPtr pPlane)
      {
      var plane = H.GetPlane(pPlane);
      var flane = new Plane(LoadCS(ref plane.Xfm));
      Parametrized(flane, ref plane.Param);
      return flane;
      }


   /// <summary>
   /// Model consists of a tree of products. Each 'part' is the lowest tier,
   /// which has referenced to one or more geometry objects and the geometry
   ///  in turn has different kinds of representations
   /// </summary>
   private void LoadPart(IntPtr pPart, CAttributes father, string? name)
      {
      CAttributes eCreator = H.InheritCAttributes(father, pPart);
      if(eCreator.Show && !eCreator.Removed)
         {
         Hula.Part part = H.GetPart(pPart);
         // Parts are shared by id, so a part referenced several times is built into one block and
         // then inserted again with each placement's transform.
         if(!mBlockMap.TryGetValue(part.PId, out Block3? blk))
            {
            // The block geometry is built in the part's own frame: the current placement is saved
            // and reset to identity, then restored for the insert.
            mXfmStack.Push(mXfm);

            mXfm = Matrix3.Identity;
            foreach(IntPtr pRepItem in part.RepItems)
               LoadRepItem(pRepItem, eCreator);
            mXfm = mXfmStack.Pop();

            if(name.IsBlank())
               name = "N" + mBlockMap.Count.ToString();
            // All entities collected for the block take the common surface color, and the list is
            // cleared so the next part starts empty.
            mEntities.ForEach(a => a.Color = Model3.ClrSurfaces);
            // The material and property stacks are never empty here, because LoadProduct always
            // pushes before it calls LoadPart.
            blk = new Block3(name, mEntities, mMatlStack.Peek(), mPropStack.Peek());
            mEntities.Clear();

            mBlockMap[part.PId] = blk;
            }
         mInserts.Add(new E3Insert(blk, mXfm ?? Matrix3.Identity));
         }
      H.DeleteCAttributes(eCreator);
      }


   /// <summary>
   /// Apart from the C++ hierarchy, The Hoops object moddel is expressed by
   /// inheritance, which is mimicked here. Each level in the tree does not
   /// have all CAttributes, so we need 'inherit'-ing - The pointer can be 
   /// null meaning there is no father (which occurs in all levels).
   /// </summary>
   private void LoadProduct(IntPtr pProduct, CAttributes father)
      {
      if(mAborted)
         return;
      CAttributes eCreator = H.InheritCAttributes(father, pProduct);
      if(eCreator.Show && !eCreator.Removed)
         {
         Product product = H.GetProduct(pProduct);
         string? matl = null;

         MiscAttribute[]? attrs = H.GetMiscAttributes(pProduct);
         Dictionary<string, string>? props = null;
         if(attrs != null)
            {
            props = new(StringComparer.OrdinalIgnoreCase);
            // Only the first product's attribute dictionary is kept in the keys; later products
            // just keep their own on the stack.
            if(!mKeys.ContainsKey("MiscAttributes"))
               mKeys["MiscAttributes"] = props;
            foreach(var at in attrs) // To any level
               {
               props[at.Name] = at.Value;
               if(at.Name.EqualsIC("MATERIAL") || at.Name.EqualsIC("WERKSTOFF") 
                  || at.Name.EqualsIC("WERKSTOFFNUMMER"))
                  mMaterials.Add(matl = at.Value);
               }
            }
         // Through inheritance, even leaves will have these infotags.
         mMatlStack.Push(matl);
         mPropStack.Push(props);

         // A transform is pushed only when the product has one, and popped under the same test, so
         // the stack stays balanced.
         if(Valid(product.Transform))
            PushXfm(product.Transform);

         if(Valid(product.Part))
            LoadPart(product.Part, eCreator, product.Name);
         // External products are just indirect occurences in a structure
         // Prototype is indirect instances, which are potentially different in
         // different paths.
         if(Valid(product.Prototype))
            LoadProduct(product.Prototype, eCreator);
         else if(Valid(product.External))
            LoadProduct(product.External, eCreator);
         else if(product.Children != null)
            {
            foreach(IntPtr pChild in product.Children)
               LoadProduct(pChild, eCreator);
            }

         if(Valid(product.Transform))
            PopXfm();
         mMatlStack.Pop();
         mPropStack.Pop();
         }
      H.DeleteCAttributes(eCreator);
      }


   private void LoadRepItem(IntPtr pRepItem, CAttributes father)
      {
      if(mAborted)
         return;
      CAttributes eCreator = H.InheritCAttributes(father, pRepItem);
      if(eCreator.Show && !eCreator.Removed)
         {
         RepItem repItem = H.GetRepItem(pRepItem);
         if(Valid(repItem.CoordSystem))
            PushCoordSystem(repItem.CoordSystem);

         switch(repItem.Type)
            {
            case RepItem.ERepItem.BREP:
               {
               BRepModel brep = H.GetBRepModel(pRepItem);
               BRepData data = H.GetBRepData(brep.BRepData);

               // Surfaces go into the block
               var surfaces = new List<Surface>();
               if(!OnlyTessellation)
                  {
                  // Surfaces are simplified only when Trim is not permitted.
                  bool simplify = !Permit.Trim;
                  foreach(Connex connex in data.Connexes.Select(H.GetConnex))
                     {
                     foreach(Shell shell in connex.Shells.Select(H.GetShell))
                        {
                        for(int i = 0; i < shell.Faces.Length; ++i)
                           {
                           if(mAborted)
                              break;
                           Surface? surf = LoadFace(shell.Faces[i], mXfm);
                           surf = AddSurfaceToModel(surf, simplify);
                           surfaces.Add(surf);
                           if(Permit.Trim)
                              {
                              // The face's first loop orientation and the shell's face orientation
                              // are combined: a shell orientation of 0 inverts the normal, and if
                              // exactly one of the two is 0 the trims are reversed to match.
                              byte o1 = H.GetLoop(H.GetFace(shell.Faces[i]).Loops[0]).Orientation;
                              byte o2 = shell.Orientations[i];
                              if(o2 == 0)
                                 surf.InvertedNormal = !surf.InvertedNormal;
                              if(((o1 == 0) ^ (o2 == 0)))
                                 surf.FlipTrims();
                              }
                           }
                        }
                     }
                  }

               // Tesselations go into same block
               if(!NoTessellation && !mAborted)
                  {
                  H.ComputeTesellation(repItem, mLOD, false);
                  List<HMesh> tess = LoadTess3D(repItem.TessBase, mXfm, OnlyTessellation);
                  // When there are more tessellated faces than loaded surfaces, for instance with
                  // OnlyTessellation, proxy surfaces pad the list so every mesh has a surface.
                  // Meshes are assigned purely by index, so surface order must match face order in
                  // the tessellation.
                  while(surfaces.Count < tess.Count)
                     {// Paint additional surfs gray
                     var surf = new ProxySurface();
                     AddSurfaceToModel(surf);
                     surfaces.Add(surf);
                     }
                  for(int i = 0; i < surfaces.Count; i++)
                     surfaces[i].HMesh = tess[i];
                  }
               }  
               break;

            case RepItem.ERepItem.SET:
               {
               RepItemSet set = H.GetRepItemSet(pRepItem);
               foreach(IntPtr subrep in set.RepItems)
                  LoadRepItem(subrep, eCreator);
               }
               break;

            case RepItem.ERepItem.TSET:
               if(!mAborted)
                  {
                  var temp = LoadTess3D(repItem.TessBase, mXfm, true);
                  foreach(HMesh hMesh in temp)
                     {
                     var proxy = new ProxySurface() { HMesh = hMesh };
                     mEntities.Add(new E3Surface(proxy) { Color = mColor });
                     }
                  }
               break;

            case RepItem.ERepItem.CURVE: break;
            case RepItem.ERepItem.TESS:  break;
            case RepItem.ERepItem.GRID:  break;
            default: throw new NotImplementedException();
            }

         if(Valid(repItem.CoordSystem))
            PopXfm();
         }
      H.DeleteCAttributes(eCreator);
      }


   private Surface LoadRuledSurface(IntPtr pSurface)
      {
      Hula.RuledSurface surf = H.GetRuledSurface(pSurface);
      var rleds = new RuledSurface(LoadCurve(surf.Bottom, true), LoadCurve(surf.Top, true));
      CoordSystem cs = LoadCS(ref surf.Xfm);
      if(!cs.IsWorld)
         rleds.Xform(Matrix3.To(ref cs));
      return Parametrized(rleds, ref surf.Param);
      }


   /// <summary>
   /// Ruled surface, Revolved surface, Swung surface, Swept surface. Generic 
   /// types of surface.
   /// </summary>
   private Surface LoadSurface(IntPtr pSurface)
      {
      ESurface eSurface = H.GetSurfaceType(pSurface);
      Surface srf;
      switch(eSurface)
         {
         case ESurface.PLANE:          srf = LoadPlane(pSurface);            break;
         case ESurface.CONE:           srf = LoadCone(pSurface);             break;
         case ESurface.CYLINDER:       srf = LoadCylinder(pSurface);         break;
         case ESurface.TORUS:          srf = LoadTorus(pSurface);            break;
         case ESurface.NURB:           srf = LoadNurbSurface(pSurface,false); break;
         case ESurface.SPHERE:         srf = LoadSphere(pSurface);           break;
         case ESurface.REVOLVED:       srf = LoadSpunSurface(pSurface);      break;
         case ESurface.TRANSLATIONAL:  srf = LoadSweptSurface(pSurface);     break;
         case ESurface.RULED:          srf = LoadRuledSurface(pSurface);     break;
         case ESurface.UNMANAGED:      srf = new ProxySurface();             break;

         // Coerce from analytic types that we don't support.
         case ESurface.OFFSET:
         case ESurface.BLENDED_EDGE:
         case ESurface.BLEND01:
         case ESurface.PIPE:
         case ESurface.NUBUS:
         case ESurface.QUILT:
         case ESurface.SWUNG:
            srf =LoadNurbSurface(pSurface, true);  break;

         default:
            throw new NotImplementedException("Unimplemented surface " + eSurface);
         }
      return srf;
      }


   private Surface LoadSphere(IntPtr pSphere)
      {
      Hula.Sphere sphere = H.GetSphere(pSphere);
      var srf = new Sphere(LoadCS(ref sphere.Xfm), sphere.Radius);
      return Parametrized(srf, ref sphere.Param);
      }


   private Surface LoadSpunSurface(IntPtr pSurface)
      {
      Hula.SpunSurface spun = H.GetSpunSurface(pSurface);
      SpunSurface srf = SpunSurface.Make(P3(spun.Org), V3(spun.Dir), LoadCurve(spun.Curve, true));
      return Parametrized(srf, ref spun.Param);
      }


   private Surface LoadSweptSurface(IntPtr pSurface)
      {
      ExtrudedSurface swpt = H.GetExtrudedSurface(pSurface);
      return Parametrized(new SweptSurface(LoadCurve(swpt.Curve, true), V3(swpt.Dir)), ref swpt.Param);
      }


   private List<HMesh> LoadTess3D(IntPtr pTessBase, Matrix3 xfm, bool singleMesh)
      {
      // Tessellation is scaled by mTessScale before the placement transform, so for the modelers
      // that set it to 1e-3 the mesh lands in the same units as the B-rep, which was scaled by
      // 1000 via the unit factor.
      xfm = Matrix3.Scaling(mTessScale) * xfm;
      var meshes = new List<HMesh>();
      Hula.Tess3D tess = H.GetTess3D(pTessBase);
      var coord = tess.Coord;
      var norml = tess.Normal;

      // Merge patches into a common vertex pool. Patches are normally only
      // connected via vertexnormals, not vertices, so no info missing.
      // However the matching to the Brep faces is lost.
      var coordVs = new Point3f[coord.Length/3];
      // At least one normal slot is allocated so the pool stays valid for a mesh that has no
      // normals.
      var normlVs = new Vector3h[Math.Max(norml.Length / 3, 1)];
      if(xfm.IsIdentity)
         {
         for(int i=0; i < coord.Length; i += 3)
            coordVs[i/3] = new Point3f(coord[i], coord[i+1], coord[i+2]);
         for(int i = 0; i < norml.Length; i += 3)
            normlVs[i/3] = new Vector3h(norml[i], norml[i+1], norml[i+2]);
         }
      else
         {
         for(int i=0; i < coord.Length; i += 3)
            coordVs[i/3] = new Point3f(coord[i], coord[i+1], coord[i+2]) * xfm;
         for(int i = 0; i < norml.Length; i += 3)
            normlVs[i/3] = (Vector3h)(new Vector3f(norml[i], norml[i + 1], norml[i + 2]) * xfm);
         }
      var pool = new VertexPool() { Position = coordVs, Normal = normlVs };

      var tris = tess.TriIndices;
      var wire = tess.WireIndices;
      var triIndex = new List<int>();
      var edgeIndex= new List<int>();


      foreach(TessFace it in tess.Faces)
         {
         uint tIdx = it.StartTriangulated;
         uint tUsIdx = 0;

         // One cursor tIdx walks the shared TriIndices for a face, and tUsIdx walks
         // SizesTriangulated; the Tris, TriFans and Strips blocks must run in this order because
         // each consumes entries in sequence.
         if((it.Used & TessFace.Usage.Tris) != 0)
            {
            // For plain triangles each entry in tris is a normal index followed by a coordinate
            // index, so a triangle takes six entries; the first size entry is the triangle count.
            for(uint u=it.SizesTriangulated![tUsIdx++], n=0; n < u; n++)
               AddTri(triIndex, tris[tIdx++], tris[tIdx++], tris[tIdx++], tris[tIdx++], tris[tIdx++], tris[tIdx++]);
            }
         if((it.Used & TessFace.Usage.TriFans) != 0) 
            {
            // Each fan's size counts vertices; a fan of size 5 gives 3 triangles, all sharing the
            // first vertex, with the previous third vertex becoming the next second vertex.
            for(uint u = it.SizesTriangulated![tUsIdx++], n = 0; n < u; n++)
               {
               uint size = it.SizesTriangulated[tUsIdx++];
               uint norma = tris[tIdx++];
               uint coorda = tris[tIdx++];
               uint normb = tris[tIdx++];
               uint coordb = tris[tIdx++];
               for(uint i = 2; i < size; ++i)
                  {
                  uint normc = tris[tIdx++];
                  uint coordc = tris[tIdx++];
                  AddTri(triIndex, norma, coorda, normb, coordb, normc, coordc);
                  coordb = coordc;
                  normb = normc;
                  }
               }
            }
         if((it.Used & TessFace.Usage.Strips) != 0)
         /* n0  c0 ----- c2 n2
               ... \n0  / \n0 ...
               ...   \ /   ...
               ...  / \    ...
               ... / n1\   ...
               n1  c1 ----  c3  n1 */
            {
            for(uint u = it.SizesTriangulated![tUsIdx++], n = 0; n < u; n++)
               {
               uint size = it.SizesTriangulated[tUsIdx++];
               uint normas = tris[tIdx++];
               uint coorda = tris[tIdx++];
               uint normb = tris[tIdx++];
               uint coordb = tris[tIdx++];
               // In a strip the vertex dropped alternates: after an odd step the second vertex is
               // replaced and after an even step the first, so for size 5 the triangles are
               // (0,1,2), (0,2,3) and (3,2,4) in index terms.
               for(int i = 2; i < size; ++i)
                  {
                  uint normc = tris[tIdx++];
                  uint coordc = tris[tIdx++];
                  AddTri(triIndex, normas, coorda, normb, coordb, normc, coordc);
                  if((i & 1) != 0)
                     {
                     normb = normc;
                     coordb = coordc;
                     }
                  else
                     {
                     coorda = coordc;
                     normas = normc;
                     }
                  }
               }
            }

         // In the native coordinate mode, we only handle polylines.
         tIdx = it.StartWire;
         foreach(ushort eIdx in it.SizesWire ?? Array.Empty<ushort>())
            {
            // Each wire size packs flags in its top two bits and the point count in the low 14;
            // for example 0x8003 is a last segment of 3 points.
            bool first = (eIdx & (1<<14)) != 0;
            bool last = (eIdx & (1<<15)) != 0;
            int n = eIdx & 0x3FFF;
            // Wire and triangle indices address the flat float arrays, so dividing by 3 gives the
            // vertex index in the pool.
            uint index = wire[tIdx++]/3;
            // A new polyline starting at a point other than where the previous one ended is broken
            // off with -1, so joined segments stay one strip.
            if(first && edgeIndex.Count > 0)
               {
               int prev = edgeIndex.Final();
               if(prev != -1 && prev != index)
                  edgeIndex.Add(-1);
               }

            edgeIndex.Add((int)index);
            for(uint i=1; i < n; i++)
               edgeIndex.Add((int)(wire[tIdx++]/3));
            if(last)
               edgeIndex.Add(-1);
            }

         // With singleMesh false, each TessFace becomes its own mesh sharing the one pool, which
         // lets meshes be matched index by index to B-rep faces; with it true, all faces collect
         // into a single mesh.
         if(!singleMesh)
            {
            meshes.Add(new HMesh(pool, triIndex, edgeIndex));
            triIndex.Clear();
            edgeIndex.Clear();
            }
         }

      if(singleMesh)
         meshes.Add(new HMesh(pool, triIndex, edgeIndex));

      return meshes;
      }
      

   private  Surface LoadTorus(IntPtr pTorus)
      {
      Hula.Torus tor = H.GetTorus(pTorus);
      return Parametrized(new Torus(LoadCS(ref tor.Xfm), tor.RMajor, tor.RMinor), ref tor.Param);
      }


   private void PopXfm()
      {
      mXfm = mXfmStack.Pop();
      }




 
   /// <summary>
   /// A transform asserts coordinate systems rigidly -- do a 
   /// translate and rotate, perhaps combined with a scale or reflection.
   /// If we want to keep example, a tessellated object having many
   /// coordinate systems (that becomes all Gridobjects parts) we must
   /// return from a misc.transform back to the true coordinate system.
   /// </summary>
   private void PushXfm(IntPtr pMiscTransform)
      {
      Transform xfmT = H.GetMiscTransform(pMiscTransform).Xfm;
      mXfmStack.Push(mXfm);
      // A behavior of 0 still pushes the current transform, so the later pop still balances.
      if(xfmT.Behavior == 0)
         return;

      var cs = new CoordSystem(P3(xfmT.Org), V3(xfmT.XAxis), V3(xfmT.YAxis));
      Matrix3 jcs;
      if((xfmT.Behavior & (Transform.Option.Scale)) != 0)
         {
         // Non-uniform scaling is rejected; only the X scale factor is used as a uniform scale.
         if((xfmT.Behavior & Transform.Option.DiffScale) != 0)
            throw new HoopsException(-9002);
         // Inventor IPT.
         jcs = Matrix3.Scaling(xfmT.Scale.X) * Matrix3.To(ref cs);
         }
      else  
         jcs = Matrix3.To(ref cs);

      // New transforms are composed in front of the current one, so a child frame is applied
      // before its parent's.
      mXfm = jcs * mXfm;
      }


   private void PushCoordSystem(IntPtr pCoordSystem)
      {
      Transform xfmC = H.GetCoordSystem(pCoordSystem).Xfm;
      mXfmStack.Push(mXfm);
      if(xfmC.Behavior == 0)
         return;

      var cs = new CoordSystem(P3(xfmC.Org), V3(xfmC.XAxis), V3(xfmC.YAxis));

      if((xfmC.Behavior & Transform.Option.Mirror) != 0)
         throw new HoopsException(-9001);

      Matrix3 jcs;
      if((xfmC.Behavior & Transform.Option.Scale) != 0) // Compose towards World, as the Hoops operators
         {                                      
         if((xfmC.Behavior & Transform.Option.DiffScale) != 0)
            throw new HoopsException(-9002);
         jcs = Matrix3.Scaling(xfmC.Scale.X) * Matrix3.To(ref cs);
         }
      else  
         jcs = Matrix3.To(ref cs);

      mXfm = jcs * mXfm;
      }

   #region Misc

   /// <summary>
   /// Cylinders are symmetic about the Z-axis, so changes in orientation
   /// does not really affect the topology. The idea with parametrized 
   /// geometry is that (by omission) the parameters are within the VRangeMin : VRangeMax
   /// and the downstream editors need to know those ranges.
   /// </summary>
   private static Curve3 Parametrized(Curve3 curve, ref HTParametrization par, bool keepParametrization)
      {
      // With factor 1 and offset 0 the parameters equal the curve's own, so the trim range is used
      // directly.
      if(par.Factor.EQ(1) && par.Offset.IsZero())
         { // Shortcut for the common case.
         curve.Domain = new TDomain(par.T0, par.T1);
         return curve;
         }

      if(keepParametrization)
         {// Here there is scale and offset, so we need a new curvetype.
         var retVal = new RepaCurve3(curve, par.Factor, par.Offset) 
                           { Domain = new TDomain(par.T0, par.T1) };
         return retVal;
         }

      // Otherwise the range is mapped into the curve's parameters, for example T0=0, T1=2 with
      // factor 3 and offset 1 gives 1 to 7.
      double u0 = par.T0 * par.Factor + par.Offset;
      double u1 = par.T1 * par.Factor + par.Offset;
      curve.Domain = new TDomain(u0, u1);
      return curve;
      }


   private static Surface Parametrized(Surface surface, ref HUVParametrization par)
      {
      if(!par.SwapUV 
      && (par.UFactor.EQ(1) && par.UOffset.IsZero()) 
      && (par.VFactor.EQ(1) && par.VOffset.IsZero()))
         { // Shortcut for the common case.
         surface.Domain = new UVDomain(par.U0, par.V0, par.U1, par.V1);
         return surface;
         }

      // Any swap or scaling wraps the surface; swapping U and V reverses the normal, which is why
      // InvertedNormal follows SwapUV.
      var retVal = new RepaSurface(surface, par.SwapUV, 
                  par.UFactor, par.UOffset, par.VFactor, par.VOffset)
                  {
                  Domain = new UVDomain(par.U0, par.V0, par.U1, par.V1),
                  InvertedNormal = par.SwapUV,
                  };
      return retVal;
      }


   private static Point3 P3(Vec3 vec) => new(vec.X, vec.Y, vec.Z);

   private static Vector3 V3(Vec3 vec) => new(vec.X, vec.Y, vec.Z);

   private static bool Valid(IntPtr p) => p != IntPtr.Zero;
   #endregion
   }
}
