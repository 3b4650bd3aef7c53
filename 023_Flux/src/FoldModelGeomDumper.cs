/*
 * Turns the ModelGeometry element of a fold model XML into either a labelled 2D drawing or a 3D
 * model. Both walk the base sheet path and then the nested BendGeometry tree recursively, reading
 * each bend's straight and radius parts as polylines. Dump3D registers each straight-part plane by
 * bend Id, with the base sheet under -1. This lets FormGeometry meshes, read afterwards, be
 * attached as bumps to the plane they reference. GetPline rewrites every path string before it is
 * parsed into a Pline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Flux
{
	public class FoldModelGeomDumper
	{
		private readonly XElement mRoot;
		private double mThickness;
		private Dictionary<int, Mesh3> mForms;

		public FoldModelGeomDumper(XElement root)
		{
			mRoot = root;
		}

		public FoldModelGeomDumper(XDocument doc)
		{
			mRoot = doc.Root;
		}

		/// <summary>
		/// Returns null when ModelGeometry is absent; clean drops the origin marker circle and
		/// every label and draws all lines in black.
		/// </summary>
		public Drawing2 Dump(bool clean = false)
		{
			var elemGeom = mRoot.Element("ModelGeometry");
			if (elemGeom == null) return null;
			var db = new DwgBuilder();

			if (!clean)
			{
				db.AddCircle(Point2.Zero, 10, Color32.DarkGreen);
			}

			var p2dPath = elemGeom.Element("SheetBase2DPath");
			var plines = GetPlines(p2dPath);
			db.Add(plines);

			var bends = elemGeom.Element("BendsGeometry");
			foreach (var bend in bends.Elements("BendGeometry"))
			{
				AddBendGeometry(db, bend, 0, clean);
			}

			return db.Dwg;
		}

		public Model3 Dump3D()
		{
			var planes = new Dictionary<int, E3Plane>();
			var elemGeom = mRoot.Element("ModelGeometry");
			var model = new Model3();
			// Thickness comes from the Spessore element and is kept in mThickness for the Formings
			// built on bend planes.
			model.CurrentLayer.Thickness = mThickness = mRoot.ElemValueD("Spessore", 3);
			if (elemGeom == null) return null;

			var p2dPath = elemGeom.Element("SheetBase2DPath");
			var formwork = new List<Pline>();
			var plines = GetPlines(p2dPath, formwork);
			var basePlane = new E3Plane(plines, Matrix3.Identity);
			// Paths from the lower and upper surface lists become a Forming on the base plane
			// rather than part of its outline.
			if (formwork.Count > 0)
					basePlane.Formings.Add(new Forming(basePlane, [], formwork, "", CoordSystem.World * basePlane.Xfm, mThickness));
			model.Entities.Add(basePlane);

			planes.Add(-1, basePlane);

			var bends = elemGeom.Element("BendsGeometry");
			foreach (var bend in bends.Elements("BendGeometry"))
			{
				AddBendGeometry3D(model, bend, planes);
			}

			// Forms are read after all bends so that every plane they reference is already in
			// planes.
			var forms = elemGeom.Element("FormGeometries");
			if (forms != null)
			{
				mForms = new Dictionary<int, Mesh3>();
				foreach (var form in forms.Elements("FormGeometry"))
				{
					AddFormGeometry(form, planes);
				}
			}

			model.NoCrashBoxes = true;
			return model;
		}

		private void AddBendGeometry3D(Model3 model, XElement bend, Dictionary<int, E3Plane> planes)
		{
			var formwork = new List<Pline>();
			var plines = GetPlines(bend.Element("StraightPartPath"), formwork);
			// A bend with no straight part is dropped together with its children and its radius
			// part.
			if (plines.Count == 0) return;

			var plane = new E3Plane(plines, Matrix3.Identity);
			if (formwork.Count > 0)
					plane.Formings.Add(new Forming(plane, [], formwork, "", CoordSystem.World * plane.Xfm, mThickness));
			model.Entities.Add(plane);

			int id = bend.ElemValueN("Id");
			// The straight part is registered before recursing, so children and forms can find it;
			// the yellow radius plane added after the children is not registered.
			planes[id] = plane;

			var children = bend.Element("Children");
			if (children != null)
				foreach (var kid in children.Elements("BendGeometry")) AddBendGeometry3D(model, kid, planes);

			plines = GetPlines(bend.Element("RadiusPartPath"));
			plane = new E3Plane(plines, Matrix3.Identity) { Color = Color32.Yellow };
			model.Entities.Add(plane);
		}

		private void AddFormGeometry(XElement form, Dictionary<int, E3Plane> planes)
		{
			int formId = form.ElemValueN("Id");
			// Each form Id's mesh is built once and then cloned for every placement.
			if (!mForms.TryGetValue(formId, out var mesh))
			{
				var builder = new SmoothMeshBuilder(mesh = new Mesh3(), Matrix3.Identity);
				var pts = form.Element("Vertices").Elements("string")
					.Select(a => a.Value.SplitCSV(','))
					.SelectMany(a => a)
					.Select(a => a.ToDouble())
					.ToList();
				// Vertex coordinates are flattened from comma-separated strings and consumed as x,
				// y, z triples.
				for (int i = 0; i < pts.Count; i += 3)
					builder.AddPt(new Point3(pts[i], pts[i + 1], pts[i + 2]));
				var idx = form.Element("Indices").Elements("string")
					.Select(a => a.Value.SplitCSV(','))
					.SelectMany(a => a)
					.Select(a => a.ToInt())
					.ToArray();
				builder.AddIdx(idx);
				builder.Build();
				mForms[formId] = mesh;
			}

			var plane = planes[form.ElemValueN("BendGeometryId")];
			var angle = form.ElemValueD("RotationAngle", 3).D2R();
			// The angle is converted from degrees; a zero angle ignores RotationAxis and uses the
			// Z axis, and vector strings have ';' changed to ',' before parsing.
			var axis = angle.IsZero() ? Vector3.ZAxis : new(form.ElemValue("RotationAxis").Replace(';', ','));
			var trans = new Vector3(form.ElemValue("Translation").Replace(';', ','));
			var xfm = Matrix3.Rotation(axis, angle) * Matrix3.Translation(trans);
			var bump = mesh.Clone().Xform(xfm);
			// Bumps is an array, so it is copied to a list, extended and replaced.
			var list = (plane.Bumps ?? []).ToList();
			list.Add(bump);
			plane.Bumps = list.ToArray();
		}

		private void AddBendGeometry(DwgBuilder db, XElement bend, int idParent, bool clean)
		{
			var plines = GetPlines(bend.Element("StraightPartPath"));
			db.Add(plines, clean ? Color32.Black : Color32.Blue);
			// max is the largest-area pline of the straight part, inner lines included, while only
			// outer lines receive labels.
			var max = plines.Any() ? plines.MaxBy(a => a.Area) : null;

			int idBend = bend.ElemValueN("BendId");
			int idBarLine = bend.ElemValueN("Id");
			var angle = -bend.ElemValueD("PlanarRotationAngle", 3).D2R();
			foreach (var line in plines)
			{
				if (!line.IsOuter) continue;
				var pt = line.Bound.Center;
				// Builds the full label: Id 3, BendId 7, Angle 90, Radius 2 gives "#3 7 A90 R2". A
				// PRE group, "^parent", "PRE" and "SKIP" are appended when set. Outer lines other
				// than max get only "#3 7".
				string txt = "#" + idBarLine + " " + idBend;
				txt += " A" + bend.ElemValue("Angle");
				txt += " R" + bend.ElemValue("Radius");
				string str = bend.ElemValue("PreBendId");
				if (!str.IsBlank())
				{
					txt += " (PRE" + str;
					txt += " A" + bend.ElemValue("PreBendAngle");
					txt += " R" + bend.ElemValue("PreBendRadius");
					txt += ")";
				}
				// idParent is the parent's BendId, not its Id; root bends are passed 0 and get no
				// marker.
				if (idParent > 0) txt += " ^" + idParent;
				if (bend.ElemValueB("AlreadyBent")) txt += " PRE";
				if (bend.ElemValueB("Bypassed")) txt += " SKIP";
				if (line != max)
					txt = "#" + idBarLine + " " + idBend;
				if (!clean)
					db.AddText(pt, txt, 5, Color32.Black, ETextAlign.Middle, angle);
			}

			// Adds a point at BaseCenterDistance from the origin in direction PI/2 minus the
			// planar rotation.
			var a = Math.PI / 2 - bend.ElemValueD("PlanarRotationAngle", 3).D2R();
			var d = bend.ElemValueD("BaseCenterDistance", 3);
			db.Add(Point2.Zero.RadialMove(d, a));

			plines = GetPlines(bend.Element("RadiusPartPath"));
			db.Add(plines, clean ? Color32.Black : Color32.Red);
			var pt2 = new Bound2(plines).Center;
			if (!clean)
				db.AddText(pt2, "#" + idBarLine, 3, Color32.Red, ETextAlign.Middle, angle);

			// Children receive this bend's BendId as their parent.
			var kids = bend.Element("Children");
			if (kids != null)
				foreach (var kid in kids.Elements("BendGeometry")) AddBendGeometry(db, kid, idBend, clean);
		}

		private List<Pline> GetPlines(XElement elem, List<Pline> forms = null)
		{
			var ret = new List<Pline>();
			// Each Model2DPath adds its outer path, then its inner paths, to the returned list.
			var p2ds = elem.Elements("Model2DPath");
			foreach (var e in p2ds)
			{
				var oln = GetPline(e.ElemValue("OuterPath"));
				oln.IsOuter = true;
				ret.Add(oln);
				var inls = e.Element("InnerPaths");
				if (inls != null)
				{
					foreach (var iln2 in inls.Elements("string"))
					{
						var iln = GetPline(iln2.Value);
						iln.IsOuter = false;
						ret.Add(iln);
						// An inner path whose first point lies outside the outer path is reported
						// through Debug.Suspicious and marked open.
						if (!oln.QContains(iln.P1))
						{
							Debug.Suspicious();
							iln.IsOpen = true;
						}
					}
				}
				// Surface inner paths go only into forms, with IsOnBackFace true for the lower
				// surface and false for the upper, and are left out of the result; without a forms
				// list they are skipped.
				if (forms is not null)
				{
					inls = e.Element("InnerPathsLowerSurface");
					if (inls != null)
					{
						foreach (var iln2 in inls.Elements("string"))
						{
							var iln = GetPline(iln2.Value);
							iln.IsOuter = false;
							iln.IsOnBackFace = true;
							forms.Add(iln);
						}
					}

					inls = e.Element("InnerPathsUpperSurface");
					if (inls != null)
					{
						foreach (var iln2 in inls.Elements("string"))
						{
							var iln = GetPline(iln2.Value);
							iln.IsOuter = false;
							iln.IsOnBackFace = false;
							forms.Add(iln);
						}
					}
				}
			}
			return ret;
		}

		private Pline GetPline(string s)
		{
			// Rewrites S to M and C to Q and appends Z, so every parsed path ends closed.
			s = s.Replace('S', 'M').Replace(';', ' ').Replace('C', 'Q') + "Z"; // channels parameters separator is ';'!
			return new Pline(s);
		}
	}
}
