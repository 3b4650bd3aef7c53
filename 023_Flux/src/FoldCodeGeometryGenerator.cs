/*
 * Writes a fold job's geometry into an XML tree. The tree holds the flat base plate's outline and
 * holes, a nested tree of bends with their radius-zone and straight-part outlines, and triangle
 * meshes for formings, which are shared between similar forms. Elements are built through a stack:
 * Push appends a child to the element on top and makes it current, Add writes a leaf there, and
 * Pop returns to the parent, so every Push needs a matching Pop. Generate exports the model, while
 * GenerateFromDrawing writes the closed outlines of a 2D drawing. mFormsDone and mDone persist
 * across calls, so each mesh and each flex is written once per generator.
 */
namespace Flux;

using System.Text;
using System.Xml.Linq;

public class FoldCodeGeometryGenerator : Object {
  readonly FoldTech mTech;
  /// <summary>
  /// Stack of open elements; the root passed to the constructor sits at the bottom.
  /// </summary>
  readonly Stack<XElement> mStack = new();

  /// <summary>
  /// Form meshes already exported. A form's position in this list is the Id written for every form
  /// that matches it.
  /// </summary>
  readonly List<Forming> mFormsDone = [];
  /// <summary>
  /// Flexes already placed in a BendGeometry, so GenLeeward emits each one only once.
  /// </summary>
  readonly HashSet<E3Flex> mDone = [];

  public FoldCodeGeometryGenerator(FoldTech ft, XElement root) {
    mTech = ft;
    mStack.Push(root);
  }

  public void GenerateFromDrawing(Drawing2 dwg) {
    if (!dwg.DoQuickMarkInOut(false))
      dwg.DoSlowMarkInOut();

    List<Pline> plines =
      [..dwg.ClosedPlines.Select(a => a.Pline)];

    if (plines.Count > 0) {
      // The outline must come first because AddPlines writes set[0] as OuterPath; with no pline
      // marked outer, or more than one, the largest bounding area is used.
      var outer = 
        (plines.Count(a => a.IsOuter) == 1 ? plines.First(a => a.IsOuter) : null) ??
        plines.MaxBy(a => a.Bound.Area);
      plines.Remove(outer);
      plines.Insert(0, outer);
      AddPlines(plines, Matrix3.Identity);
    }
  }

  public void Generate() {
    var flatRoot = Push("ModelGeometry");

    var model = mTech.Model;
    var plane = model.Baseplane;
    var refPose = mTech.MGRefSide.Ops[0].ZeroPoseSheet;

    // Applies WithLies with a zero for every flex of the reference pose. This pose positions all
    // the exported geometry.
    refPose = refPose.WithLies(BA.MakeArray(0.0, refPose.Flexes.Length));

    var xfmRef2World = mTech.Centering.Center * refPose[plane].XfmToMC;
    // Moves the reference-to-world origin to X = 0, Y = 0 and leaves Z unchanged. Every transform
    // below ends with this shift.
    var xfmShift = Matrix3.Translation(-xfmRef2World.Org.X, -xfmRef2World.Org.Y, 0.0);

    var forms = new XElement("FormGeometries");

    #region 2D PLATE

    Push("SheetBase2DPath");

    var m2w = plane.Xfm * refPose[plane].XfmToMC * xfmShift;
    AddPlane(plane, m2w, forms);
    Pop();

    #endregion

    #region 3D NOTCHES
    Push("BendsGeometry");

    GenLeeward(model.Baseplane, refPose, xfmShift, forms);
    Pop();
    #endregion

    #region originalOrientation
    var actualPose = new PoseSheet(model, PoseSheet.ETech.Model, true) {ProcessCS = model.HandleCS};
    var cs1 = model.HandleCS * actualPose[plane].XfmToMC;
    var cs2 = model.HandleCS * refPose[plane].XfmToMC;
    // The orientation written is the rotation from the handle system in the model's own pose to
    // the same system in the reference pose, expressed as a quaternion.
    var xfm1 = Matrix3.Between(cs1, cs2);
    var quat = xfm1.ToQuaternion();
    Add("ModelOriginalOrientation", $"{quat}");
    // This Pop closes ModelGeometry, so the author entry below lands on the constructor's root.
    // forms is attached to ModelGeometry explicitly instead.
    Pop();
    #endregion

  // forms is attached only once at least one mesh has been recorded.
  if (mFormsDone.Count > 0)
    flatRoot.Add(forms);

    var key = "ModelGeometryAuthor";

    Add(key, $"Flux.{(BA.Testing ? 300 : FX.BuildNo)}");
  }

  void Add(string key, object value) => mStack.Peek().Add(new XElement(key, value));

  /// <summary>
  /// set[0] must exist and becomes the outer path, and the remaining entries become inner paths.
  /// The lower and upper lists are written only when they are non-empty.
  /// </summary>
  void AddPlines(IList<Pline> set, Matrix3 xfm, IList<Pline>? lower = null, IList<Pline>? upper = null) {
    Push("Model2DPath");
    Add("OuterPath", ToPath(set[0], xfm));
    Push("InnerPaths");
    for (var i = 1; i < set.Count; i++)
      Add("string", ToPath(set[i], xfm));
    Pop();

    if (lower?.Count > 0) {
      Push("InnerPathsLowerSurface");
      foreach (var p in lower) 
        Add("string", ToPath(p, xfm));
      Pop();
    }

    if (upper?.Count > 0) {
      Push("InnerPathsUpperSurface");
      foreach (var p in upper) 
        Add("string", ToPath(p, xfm));
      Pop();
    }
    Pop();
  }

  void AddPlane(E3Plane ep, Matrix3 xfm, XElement xForms) {
    var ts = ep.TrueShape.ToList();
    var holesTF = new List<Pline>();
    var holesBF = new List<Pline>();
  
    var sb = new StringBuilder();
    var strs = new List<string>();

    // Appends one value to the running CSV. Once the text reaches 250 characters, it is stored as
    // a chunk without a trailing comma, so chunks break between values, never inside one.
    void AddCSV(object a) {
      sb.Append(a);
      if (sb.Length < 250) {
        sb.Append(',');
      } else {
        strs.Add(sb.ToString());
        sb.Clear();
      }
    }

    // Writes the partial chunk (with its trailing comma trimmed) and every stored chunk as string
    // children of elem. It then resets both buffers for the next list.
    void AppendCSVs(XElement elem) {
      if (sb.Length > 0)
        strs.Add(sb.ToString().TrimEnd(','));

      foreach (var elem2 in strs)
        elem.Add(new XElement("string", elem2));

      strs.Clear();
      sb.Clear();
    }

    foreach (var form in ep.Formings) {
      var formXML = new XElement("FormGeometry");
      xForms.Add(formXML);

      // A form similar to one already exported reuses that mesh; only new forms get Vertices and
      // Indices.
      var form2 = mFormsDone.FirstOrDefault(a => a.SimilarTo(form, true));
      if (form2 == null) {
        var mesh = new CMesh.Builder();
        foreach (var s in form.Surfaces) {
          // Each surface contributes one mesh, with HMesh preferred over Mesh3; a surface with
          // neither is skipped.
          if (s.HMesh != null) { mesh.AddMesh(s.HMesh); continue; }
          if (s.Mesh3 != null) { mesh.AddMesh(s.Mesh3); continue; }
        }

        var m = mesh.Build();
        var (triangles, indcs) = m.GetTriangles();
        
        var mtran = Matrix3.From(WorldPos(form));
        // Vertices are placed by the form's WorldPos, rounded to 4 decimals, and written as X,Y,Z
        // triples.
        foreach (var t in triangles) {
          var t1 = t * mtran;
          var t2 = ((Point3)t1).Round(4);
          AddCSV(t2.X); AddCSV(t2.Y); AddCSV(t2.Z);
        }

        var xCsv = new XElement("Vertices"); formXML.Add(xCsv); AppendCSVs(xCsv);
        foreach (var inc in indcs)
          AddCSV(inc);

        var xInds = new XElement("Indices"); formXML.Add(xInds); AppendCSVs(xInds);
        mFormsDone.Add(form2 = form);
      }

      // When the transform turns the thickness vector towards negative Z, the sheet is seen from
      // its back, and the XOR swaps the sides. In that case, a back-face footprint goes to the
      // top-face list.
      var twoSided = (ep.ThickVector * xfm).Z < 0;
      foreach (var p in form.Footprint) {
        if (p.IsOnBackFace ^ twoSided) holesBF.Add(p);
        else                           holesTF.Add(p);
      }

      var cs2 = WorldPos(form);
      // The form's placement is its world system, with the plane's own Xfm undone and the caller's
      // transform applied instead.
      var xform = Matrix3.To(ref cs2) * ep.Xfm.GetInverse() * xfm;

      var quat2 = xform.ExtractRotation().ToQuaternion();
      var vec = xform.TranslateComponent;
      
      formXML.SetElementValue("Id", mFormsDone.IndexOf(form2));
      formXML.SetElementValue("Scale", "1;1;1");
      formXML.SetElementValue("RotationAngle", quat2.Angle.R2D().Round(4));
      formXML.SetElementValue("RotationAxis", quat2.Axis.ToS(5).Replace(',',';'));
      formXML.SetElementValue("Translation", vec.ToS(5).Replace(',',';'));
      // -1 marks a form on the base plate; otherwise the value is the owning plane's UID.
      formXML.SetElementValue("BendGeometryId", mTech.Model.Baseplane == ep ? -1 : ep.UID);
    }

    // Back-face footprints are passed as the lower surface and top-face footprints as the upper
    // surface.
    AddPlines(ts, xfm, holesBF, holesTF);
  }

  CoordSystem WorldPos(Forming form) {
    var refCen = form.Footprint[0].ShapeDesc;
    Point2 ptCen;
    double angle = 0;
    // A non-line first footprint supplies the centre and angle. A line-shaped one falls back to
    // its bound's centre with angle 0. Footprint must have at least one entry.
    if (refCen.Id != ShapeId.Line) {
      ptCen = refCen.Cen;
      angle = refCen.Angle;
    } else {
      ptCen = (Point2)form.Footprint[0].Bound.Center;
    }
    return CoordSystem.World * Matrix3.Rotation(EAxis.ZAx, angle) * Matrix3.Translation(ptCen.X, ptCen.Y, 0) * form.Owner.Xfm;
  }

  /// <summary>
  /// Writes one BendGeometry per group of flexes that are leeward of root. It then recurses into
  /// the planes on their windward side, so the bends nest in the XML as they hang off the base
  /// plate.
  /// </summary>
  void GenLeeward(E3Plane root, PoseSheet pose, Matrix3 xfmShift, XElement forms) {
    foreach (var seedFlex in root.Flexes) {
      if (mDone.Contains(seedFlex)) continue;
      var fop = mTech.Ops.FirstOrDefault(a => a.Flexes.Contains(seedFlex));
      var bendid = 0;

      if (fop != null) {
        // A pre-bend op is replaced by its post-bend op, so bendid names the final bend. For
        // example, section FZIndex 2 and op FZIndex 5 give 2005, and skipped ops get 0.
        if (fop.IsPreBend) fop = fop.PostBend;
        bendid = 1000 * fop.Section.FZIndex + fop.FZIndex;
        if (fop.IsSkipped) bendid = 0;
      }

      // All flexes of the same op that aren't written yet and share this leeward plane are
      // exported together. A flex with no op is exported alone.
      var flexes =
        fop == null ? [seedFlex] : 
        fop.Flexes.Where(a => !mDone.Contains(a) && a.Leeward == root).ToArray();

      // The group is empty when the op's flexes are all done or none of them has root as its
      // leeward plane.
      if (flexes.Length == 0) continue;
      mDone.AddRange(flexes);

      var angle = seedFlex.Spine!.Angle * (seedFlex.Spine.IsDownBend ? -1 : 1);
      var radius = seedFlex.Spine.Radius;

      var planes = flexes.SelectMany(a => a.Windward.OfType<E3Plane>()).ToList();

      #region BEND GEOMETRY
      var xBendGeom = Push("BendGeometry");
      Push("RadiusPartPath");

      #region BEND PATHS
      foreach (var f in flexes) {
        var wMax = new Bound2d(f.Trims).YMin;
        var socket = f.Socket;
        // Each flex's trims are shifted so that their minimum Y sits at zero. They are then mapped
        // through the socket, the leeward plane's pose and the shift.
        var xform = Matrix3.Translation(0, -wMax, 0) * Matrix3.To(ref socket) * pose[f.Leeward].XfmToMC * xfmShift;

        var outers = f.OuterTrims.ToArray();
        foreach (var outer in outers) {
          var plines = new List<Pline> { outer };
          // Inner trims go with the outer trim that contains their first point.
          plines.AddRange(f.InnerTrims.Where(a => outer.QContains(a.P1)));
          AddPlines(plines, xform);
        }
      }
      Pop();
      #endregion

      #region STRAIGHT FORMS
      Push("StraightPartPath");

      var planeID = 0;
      foreach (var p in planes) {
        var xform2 = p.Xfm * pose[p].XfmToMC * xfmShift;
        AddPlane(p, xform2, forms);
        // Id becomes the first non-zero UID among the windward planes, or stays 0 if there is
        // none.
        if (planeID == 0) planeID = p.UID;
      }

      Pop();
      #endregion

      #region BEND ATTRIBUTES
      if (fop != null) {
        // The op's angle and radius override the spine's values, and down folds are negative. On
        // non-rotary machines, a section flipped differently from the reference side reverses the
        // sign.
        angle = fop.Angle * (fop.IsDownFold ? -1 : 1);
        if (!mTech.Rotary && fop.Section.IsFlipped != mTech.MGRefSide.IsFlipped) angle = -angle;
        radius = fop.Radius;
        if (fop.IsSkipped) Add("Bypassed", true);
        // Goes back to the pre-bend op to read its pre-bend indices, which are combined like
        // bendid: section 2 with pre indices 1 and 3 gives 2001 and 2003.
        if (fop.IsPostBend) fop = fop.PreBend;
        if (fop.FZIndexPre != null) {
          var ids = fop.FZIndexPre.Select(a => 1000 * fop.Section.FZIndex + a).ToCSV(",", "'");
          Add("PreBendId", ids);
          Add("PreBendRadius", mTech.Thickness);
          Add("PreBendAngle", fop.AnglePre.Select(a => Math.Abs(a) * Math.Sign(angle)).ToCSV(",", "'"));
        }
      } else if (seedFlex.IsPreBent) {
        Add("AlreadyBent", true);
      }

      if (seedFlex.IsPostBent)
        Add("Bypassed", true);

      Add("Angle", angle.R2D().ToS(3));
      Add("Radius", radius.ToS(3));
      Add("BendId", bendid);
      #endregion

      #region BEND LOCATION

      var s = seedFlex.Socket * pose[root].XfmToMC * xfmShift;
      // alpha is 90° minus the direction of the socket's Y axis; for example, a Y axis along +X
      // gives atan2 = 0 and alpha = 90°. The socket origin rotated by alpha about Z gives the
      // distance as its Y.
      var alpha = Math.PI / 2 - Math.Atan2(s.VecY.Y, s.VecY.X);
      Add("PlanarRotationAngle", alpha.R2D().ToS(3));
      var pos = s.Org * Matrix3.Rotation(EAxis.ZAx, alpha);
      Add("BaseCenterDistance", pos.Y.Round(3));
      Add("Id", planeID);
      #endregion
      
      if (planes.Count > 0) {
        // Child bends are written under this BendGeometry, recursing with the same pose and shift.
        Push("Children");
        foreach (var p in planes)
          GenLeeward(p, pose, xfmShift, forms);
        Pop();
      }
      #endregion

      Pop();
    }
  }

  #region SUPPORT
  XElement Push(string elemName) {
    var result = new XElement(elemName);
    mStack.Peek().Add(result);
    mStack.Push(result);
    return result;
  }

  void Pop() {
    mStack.Pop();
  }

  string ToPath(Pline p, Matrix3 xfm) {
    var sb = new StringBuilder();

    // Paths are transformed and made counter-clockwise before they are written.
    p = (p * xfm).EnsureCCW();
    // A full circle is rewritten as two arcs meeting at centre ± radius along X, because the path
    // strings have only start, arc and line records.
    if (p.IsCircle) {
      var s = p[0];
      var pt = s.Center;
      var ptX1 = pt.MoveX(s.Radius);
      var ptX2 = pt.MoveX(-s.Radius);
      p = new Pline();
      p.Add(ptX1, pt, true);
      p.Add(ptX2, pt, true);
      p.Close();
    }

    // Format: S and the start point, then one record per segment. A line record is L and the
    // segment's B point; an arc record is C, B, the radius (6 decimals), 1 if counter-clockwise
    // and 1 if a major arc. Every record ends with a semicolon.
    sb.Append($"S{p.P1};");
    foreach (var s in p.Segs) {
      if (s.IsCurved)
        sb.Append($"C{s.B},{s.Radius.Round(6)},{(s.IsCCW ? 1 : 0)},{(s.IsMajorArc ? 1 : 0)};");
      else
        sb.Append($"L{s.B};");
    }

    return sb.ToString();
  }
  #endregion
}
