/*
 * Builds the machine data for one setup of a bent sheet part and turns it into bytes through
 * MCBData. The constructor unfolds the model and keeps only the bend ops of the NC setup. Generate
 * then fills the data blocks in a fixed order and writes them. MakeSegment3DS flattens every
 * unfolded contour into the shared Segs list, with straight edges first and then one kind-100
 * entry per bend line, and each later block walks that list, grouping consecutive entries by plane
 * and contour. The header step reads the machine names and backgauge offset that the tool and
 * process steps use, and the process step looks up tool numbers in the finished tool block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Flux.API;
using static Flux.MCBData;

namespace Flux;

internal class MCBWriter {
	/// <summary>
	/// Tool profiles keyed by tool name, loaded once and shared by all instances.
	/// </summary>
	static Dictionary<string, Pline[]> mToolsCurl;

	private readonly BendTech mTech;
	private readonly BendSetup mSetup;
	private readonly List<BendOp> mOps = new List<BendOp>();
	private readonly Flux.API.PartInfo mPartInfo;
	private readonly AltUnfolder mAU;
	private Bound2 mBound;

	/// <summary>
	/// Each entry is one flat edge or bend line, and Id is its 1-based position in this list.
	/// </summary>
	private readonly List<Segment3DS> Segs = new List<Segment3DS>();
	/// <summary>
	/// Set in the header step from the BGDeltaY machine entry and added to backgauge Z values in
	/// the process step.
	/// </summary>
	private double mfBGDeltaY;
	/// <summary>
	/// Both names are read in the header step and written as the names of tool slots 0 and 1.
	/// </summary>
	private string mMCName;
	private string mPunchHolder;
	private readonly MCBData mMCB = new MCBData();

	public MCBWriter(Flux.API.Part part) {
		this.mTech = part.BendTech.Q;
		this.mPartInfo = part.Info;
		mAU = new AltUnfolder(mTech.Model, 0.01, 0.5);
		// Every block reuses the unfolder's planes, overlaps, plane transforms and bound, so any
		// result other than OK is raised as an APIException.
		EResult eResult = mAU.Process();
		if(eResult != EResult.OK) throw new APIException((Flux.API.EResult)eResult);
		mBound = mAU.Bound;

		mSetup =  mTech.Setups[mTech.NCIndex];
		// Only ops whose Setup is this same setup object are kept, and every bend sequence number
		// is a position in this list.
		mOps = mTech.Ops.Where(IsInSetup).ToList();
	}

	public byte[] Generate() {
		MakeSegment3DS();
		// InitManagementBlockHeader counts Flat.Contours and GeomData, so these two steps must run
		// before it.
		InitManagementBlockSerialGeometry();
		InitFlatPatternBlock();
		InitManagementBlockHeader();
		InitModelBlock();
		InitBendToolBlock();
		InitProcessBlock();
		return mMCB.WriteMCB();
	}

	public string GetContent() {
		return File.ReadAllText(mPartInfo.CodeFileName);
	}

	private void InitBendToolBlock() {
		Dictionary<string,string> extra = mTech.BMachine.Extra;
		// Each of the seven slots uses its index as the tool Type. Slots 0 and 1 get only names,
		// slots 2, 3 and 5 take punch, die and holder mounts, and the other slots keep kind -1.
		for(int i=0; i<7; i++) {
			ToolNativeBlock bd = new ToolNativeBlock();
			mMCB.Tools.Data.Add(bd);
			ToolBlockData td = bd.Tool;
			td.Type = i;
			td.DieVType = 1;

			int kind = -1;
			switch(i) {
				case 0: Copy(td.Name, mMCName); break;
				case 1: Copy(td.Name, mPunchHolder); break;
				case 2: kind = (int)BTool.EKind.Punch; break;
				case 3: kind = (int)BTool.EKind.Die; break;
				case 5: kind = (int)BTool.EKind.PunchHolder; break;
			}

			Pline curve = null;
			// Every mount of this kind becomes one usage entry, but the name, shape and flip test
			// come from the first mount's tool.
			List<BendMount> l = mSetup.Mounts.Where(a => (int)a.Tool.Kind == kind).ToList();
			BendMount mount = l.FirstOrDefault();
			if(mount!=null) {
				BTool tool = mount.Tool;
				curve = tool.Shape.First().Clone();
				if(mount.IsFlipped) curve.Xform(Matrix2.VMirror);
				Copy(td.Name,tool.Name);

				for(int ii=0; ii < l.Count; ii++) {
					td.CSegments++;
					mount = l[ii];
					// Usage Ids are 1-based in mount order, and Direction is 0 only when a
					// flippable tool is mounted flipped.
					var d = new UsedToolData() {
						Id = ii +1,
						Used=1,
						XPos=(float)mount.MountPt.X,
						Length=(float)mount.Length,
						Direction = tool.CanFlip && mount.IsFlipped ? 0:1
					};
					bd.Usage.Add(d);
				}
			}

			string name = StringExtensions.TrimAtNul(new string(td.Name));
			// Slot 0 never gets a map Id, and a named tool missing from ToolMap keeps Id 0 and
			// logs an error.
			if(i>0 && !name.IsBlank()) {
				td.Id = mTech.BMachine.ToolMap.SafeGet(name).ToInt();
				if(td.Id==0) Sys.Out(Flux.API.EOut.Error, $"Id missing for tool {name}");
			}

			//Extra tool profile
			//KM tool does not contain curve, take the default shape for creating floating air die
			bool isSpecial = false;
			// A stored profile under this name replaces the mount shape, even in a slot with no
			// mount, and it is not mirrored or shifted in slot 2.
			Pline curve2 = LoadToolProfile(name); //take the tool profile from file 
			if(curve2!=null) {
				curve = curve2;
				isSpecial = true; //internal tool profile will not be adjust for graphical position
			}

			if(curve!=null) {
				Bound2 bound = curve.Bound;
				td.Used = 1;
				td.CLines = curve.Count;
				td.Height = bound.Height;
				// The order is XMax, YMax, XMin, YMin, the same order as the header bound.
				td.Bound[0] = bound.XMax; td.Bound[1] = bound.YMax; td.Bound[2] = bound.XMin; td.Bound[3] = bound.YMin;
				double x = i == 2 ? 6.5 : 0;

				// This cuts the profile with a vertical line at x. With two or more crossings,
				// only the crossing points give the working height: hits at Y 0 and 80 give TopPt
				// 80, BottomPt 0 and WorkHeight 80. Otherwise the full bound is used.
				var hits = curve.GetIntersections(new Point2(x, -1000), new Point2(x, 1000), true);
				if(hits.Count>1) bound = new Bound2(hits.Select(a=>a.Item1));
				td.TopPt = new Point2f(0, bound.YMax);
				td.BottomPt = new Point2f(0, bound.YMin);
				td.WorkHeight = bound.Height;

				switch(i) {
					case 1:
						td.BottomPt = td.BottomPt.WithX(-6.5);
					break;
					// A punch taken from a mount is mirrored with HMirror and shifted 6.5 in X,
					// matching its BottomPt offset, and then the stored bound is recomputed.
					case 2:
						td.BottomPt = td.BottomPt.WithX(6.5);
						if(!isSpecial) {
							curve.Xform(Matrix2.HMirror);
							curve = curve.Move(6.5,0);
							bound = curve.Bound;
							td.Bound[0] = bound.XMax; td.Bound[1] = bound.YMax; td.Bound[2] = bound.XMin; td.Bound[3] = bound.YMin;
						}
					break;
					// The die top point uses the whole profile's YMax rather than the crossing at
					// x 0.
					case 3:
						td.TopPt = td.TopPt.WithY(td.Bound[1]);
					break;
				}

				//KM tool position, difference with formula calculation, use graphical position approach
				string str=extra.SafeGet(name);
				if(!string.IsNullOrEmpty(str)) {
					string[] sa = str.Split(',');
					if(sa.Length==4) {
						td.TopPt = new Point2f(sa[0].ToFloat(),sa[1].ToFloat());
						td.BottomPt = new Point2f(sa[2].ToFloat(),sa[3].ToFloat());
					}
				}

				// Geometry items are numbered from 1 at Z 0: lines are kind 1 and arcs are kind 2
				// with radius and center.
				for(int ii=0; ii < curve.Count; ii++) {
					Segment seg = curve[ii];
					var gd = new ToolGeomData() {
						N = ii + 1, Kind = 1, Start = new Point3f(seg.A.X, seg.A.Y, 0), End = new Point3f(seg.B.X, seg.B.Y, 0),
					};
					if(seg.IsCurved) {
						gd.Kind = 2;
						gd.Radius = (float)seg.Radius;
						gd.Center = new Point3f(seg.Center.X, seg.Center.Y, 0);
					}
					bd.Geometry.Add(gd);
				}
			}

			// Slot 1 also lists one usage per default clamp position, replacing the defaults with
			// the setup's chosen clamps.
			if(i ==1) {
				int clampCount = mSetup.BMachine.DefaultClampPos.Count;
				float width = (float)mSetup.BMachine.Clamp.MinPitch;
				List<float> positions = mSetup.ClampPos.Sorted().ToList();
				List<int> numbers = mSetup.ClampNumbers.Sorted().ToList();
				for(int ii = 0; ii < clampCount; ii++) {
					float x = mSetup.BMachine.DefaultClampPos[ii];
					bool used = false;
					// Numbers and positions are sorted separately and used from the front, so the
					// k-th smallest clamp number gets the k-th smallest position. Slots that are
					// not listed keep the default position and Used 0.
					if(numbers.Count > 0 && numbers[0] == ii) {
						x = positions[0];
						used = true;
						numbers.RemoveAt(0);
						positions.RemoveAt(0);
					}
					// A position of 100 with MinPitch 50 gives XPos 125 and Length 50, so
					// LocateUsedTool sees the span from 100 to 150.
					bd.Usage.Add(new UsedToolData() {
						Id=ii+1,
						Used = used ? 1 : 0,
						XPos= x+width/2,
						Length= width,
						Direction=1
					});
					td.CSegments++;
				}
			}
		}
	}

	/// <summary>
	/// Writes one flat-pattern block for each run of Segs entries that share plane and contour,
	/// which relies on MakeSegment3DS keeping each contour's entries together.
	/// </summary>
	void InitFlatPatternBlock() {
		int b = -1;
		int n = -1;
		Segment3DS S;
		FlatPatternSubFaceBlock fp = new FlatPatternSubFaceBlock();
		var S0=Segs.GetEnumerator();
		while(S0.MoveNext()) {
			S=S0.Current;
			if(S.NPlane!=b || S.NContour!=n) {
				mMCB.Flat.Contours.Add(fp = new FlatPatternSubFaceBlock());
				FaceFigureData head = fp.Header;
				head.NPlane = b = S.NPlane;
				head.NContour = n = S.NContour;
				head.CEdges = head.CLines = S.Contour.Count;
				// Only the outer contour 0 carries Class 1 and the hole count, which is all other
				// contours of the plane.
				if(S.NContour==0) {
					head.CHoles = S.Plane.Contours.Length - 1;
					head.Class = 1;
				}
				//VALDANO requires that the thickness be non-zero so that the machine can display a rendering
				//of the bent part in its 3D parts library.
				head.Thickness = (float)mTech.Thickness;
			}

			var geom = new GeomBendLineData() {
				NPlane = S.NPlane, NContour = S.NContour, NEdge = S.NEdge, Kind = S.Kind, NSerial = S.Id
			};
			if(geom.Kind == 100) {
				geom.NOtherPlane = S.NOtherPlane;
				List<Segment3DS> list = Segs.Where(a => a.NPlane == S.NOtherPlane).ToList();
				Segment3DS other = list.First(a => a.NContour == S.NOtherContour && a.NEdge == S.NOtherEdge);
				// NOtherEdge is the partner's 0-based position among all entries of the other
				// plane, counted across its contours, and First throws if there is no partner.
				geom.NOtherEdge = list.IndexOf(other);
				geom.NOtherSerial = other.Id;
				// Direction is 0 for a mountain fold on a FlipColor plane and 1 for a valley, and
				// the opposite when FlipColor is false.
				geom.Direction = S.Flex.IsMountain ? 0 : 1;
				if(!S.Plane.FlipColor) geom.Direction = S.Flex.IsMountain ? 1 : 0;
				BendOp op = mOps.FirstOrDefault(a => a.Flexes.Contains(S.Flex));
				// SeqNo is the 1-based position of the first op that bends this flex, and it keeps
				// its default when no op does.
				if(op != null) geom.SeqNo = mOps.IndexOf(op) + 1;
				fp.Header.CBends++;
			}

			Segment seg = S.Edge;
			geom.Start = (Point2f)seg.A;
			geom.End = (Point2f)seg.B;
			Point2 midPt = seg.IsCurved ? seg.Center : seg.GetPointAt(0.5);
			geom.Center = (Point2f)midPt;
			fp.Edges.Add(geom);
		}
	}

	private void InitManagementBlockHeader() {
		HeaderData head = mMCB.Info.Header;
		Copy(head.Identifier, "3DS INFORMATION");
		Copy(head.Version, "0.0.0");
		head.NContours = mMCB.Flat.Contours.Count;
		// One pose for the flat start plus one per op, matching the passes of InitProcessBlock.
		head.NPoses = mOps.Count + 1;
		head.NEdges = mMCB.Info.GeomData.Count;
		head.Thickness = (float)mTech.Thickness;
		head.Bound[0] = mBound.XMax;
		head.Bound[1] = mBound.YMax;
		head.Bound[2] = mBound.XMin;
		head.Bound[3] = mBound.YMin;

		head.OpenHeight = (float)mTech.BMachine.OpenHeight;
		head.TableLength = (float)mTech.BMachine.TableLength;

		var tools = mSetup.Mounts.Select(a => a.Tool).Distinct(); 
		// This is the first die mount, which supplies DieVWidth and the slot 3 name below.
		BendMount punchMount = mSetup.Mounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
		string machine = "Machine" + mTech.BMachine.Id;
		string mat = new Flux.API.BendTech(mTech).Material;
		Copy(head.MatlName, mat);
		head.MatlID = mTech.BMachine.MaterialMap.SafeGet(mat).ToInt();
		if(head.MatlID==0) Sys.Out(Flux.API.EOut.Warning,$"MaterialID for {mat} entry missing");
		// Tensile is divided by 10 and truncated, so 415.7 becomes 41.
		head.MatlTensile = (int)(mPartInfo.Tensile / 10);

		var dd = mTech.BMachine.Extra;
		// Extras are strings, and missing gap entries fall back to 50, 100 and 10.
		head.DieMinGap = (float)dd.SafeGet("DieMinWidth", "50.0").ToDouble();
		head.DieNormalGap = (float)dd.SafeGet("DieNormalWidth", "100.0").ToDouble();
		head.DieGapPitch = (float)dd.SafeGet("DieWidthPitch", "10.0").ToDouble();

		// The clamp count is 11 when the machine has no clamp definition.
		head.NClamps = mTech.BMachine.Clamp?.Count ?? 11;
		mfBGDeltaY = dd.SafeGet("BGDeltaY").ToDouble();

		if(punchMount!=null) {
			BDie die = punchMount.Tool as BDie;
			head.DieVWidth = die.VWidth;
			head.DieStyle = 1;
		}

		head.BGWidth = (float)dd.SafeGet("BackStopWidth").ToDouble();
		head.BGThickness = (float)dd.SafeGet("BackStopThickness").ToDouble();
		head.BGDepth = (float)dd.SafeGet("BackStopDepth").ToDouble();

		mMCName = dd.SafeGet("MachineName");
		if(string.IsNullOrEmpty(mMCName)) Sys.Out(Flux.API.EOut.Warning, $"{machine}/MachineName entry missing");
		mPunchHolder = dd.SafeGet("PunchHolder");
		if(string.IsNullOrEmpty(mPunchHolder)) Sys.Out(Flux.API.EOut.Warning, $"{machine}/PunchHolder entry missing");

		// Having more than one distinct punch, die or holder logs an error, but the code goes on
		// with the first of each.
		bool error = (tools.Where(a => a.Kind == BTool.EKind.Punch).Count()) > 1;
		if(!error) error = (tools.Where(a => a.Kind == BTool.EKind.Die).Count()) > 1;
		if(!error) error = (tools.Where(a => a.Kind == BTool.EKind.PunchHolder).Count()) > 1;
		if(error) Sys.Out(Flux.API.EOut.Error, "Can handle only one type of punch/die/punch-holder");
		var punch = tools.FirstOrDefault(a => a.Kind == BTool.EKind.Punch);
		var holder = tools.FirstOrDefault(a => a.Kind == BTool.EKind.PunchHolder);

		var mt = new StringBuilder();
		// Seven names, each followed by a comma, in slot order, with "Unuse" for empty slots, e.g.
		// "M,H,P,D,Unuse,PH,Unuse,".
		for(int ii = 0; ii < 7; ii++) {
			string name = null;
			switch(ii) {
				case 0: name = mMCName; break;
				case 1: name = mPunchHolder; break;
				case 2: name = punch?.ShortName; break;
				case 3: name = punchMount?.Tool.ShortName; break;
				case 5: name = holder?.ShortName; break;
			}

			mt.Append(string.IsNullOrEmpty(name) ? "Unuse" : name);
			mt.Append(',');
		}

		Copy(head.MetalMold, mt.ToString());
	}

	private void InitManagementBlockSerialGeometry() {
		var geoms = mMCB.Info.GeomData;
		for(int ii=0;ii < Segs.Count; ii++) {
			Segment3DS S = Segs[ii];
			// The serial number is the position plus 1, which equals the entry's Id.
			geoms.Add(new SerialGeomSegData(ii + 1, S.NPlane, S.NContour, S.NEdge, S.Kind));
		}
	}

	private void InitModelBlock() {
		int b = -1;
		int n = -1;
		Segment3DS S;
		ModelSubFaceBlock fb = new ModelSubFaceBlock();
		var S0=Segs.GetEnumerator();
		while(S0.MoveNext()) {
			S=S0.Current;
			// The grouping is the same as in the flat block, one model block per plane and contour
			// run.
			if(S.NPlane!=b || S.NContour!=n) {
				mMCB.Model.Contours.Add(fb = new ModelSubFaceBlock());
				ModelFaceFigureData head = fb.Header;
				head.NPlane = b = S.NPlane;
				head.NContour = n = S.NContour;
				head.CEdges = head.CLines = S.Contour.Count;
				if(S.NContour==0) {
					head.CHoles = S.Plane.Contours.Length - 1;
					head.Class = 1;
					// Counts the plane's non-bend entries across all of its contours.
					head.CEdgesPlus = Segs.Count(a => a.NPlane == S.NPlane && a.Kind != 100);
				}

				Vector3 v = S.Plane.ThickVector.Normalized();
				// Ray is the plane's thickness direction, reversed for hole contours.
				if(S.NContour > 0) v = -v;
				head.Ray = (Vector3f)v;
				head.Thickness = (float)mTech.Thickness;
			}

			// Bend lines are only counted in the model block and never written as edges.
			if(S.Kind==100) fb.Header.CBends++;
			else {
				var geom = new ModelGeomSegData() {
					NPlane = S.NPlane, NContour = S.NContour, NEdge = S.NEdge, Kind = S.Kind, Serial = S.Id
				};

				// The inverse plane transform maps the flat edge back onto the model face. The B
				// points lie on that face, and adding thickness along the transformed Z gives the
				// opposite face.
				Matrix3 xfm = mAU.PlaneXfm[S.Plane].GetInverse();
				geom.StartB = (Point3f)(S.Edge.A * xfm);
				geom.EndB = (Point3f)(S.Edge.B * xfm);
				geom.CenterB = geom.StartB.Midpoint(geom.EndB);

				Vector3f v3 = (Vector3f)(Vector3.ZAxis * mTech.Thickness * xfm);
				geom.Start = geom.StartB + v3;
				geom.End = geom.EndB + v3;
				geom.Center = geom.CenterB + v3;
				if(!S.Plane.FlipColor) BA.Swap(ref geom.Start,ref geom.StartB);
				if(!S.Plane.FlipColor) BA.Swap(ref geom.End,ref geom.EndB);
				if(!S.Plane.FlipColor) BA.Swap(ref geom.Center,ref geom.CenterB);
				fb.Edges.Add(geom);
			}
		}
	}

	//This function must be called after the 2D MC Block has been set up
	private void InitProcessBlock() {
		Matrix3 matref = Matrix3.Identity;
		double NCXCenter = mTech.BMachine.NCXCenter;		
		List<E3Plane> planes = mTech.Model.Entities.OfType<E3Plane>().ToList();

		// ii = -1 is the flat starting pose and reuses mOps[0] for spans, gauges and transforms,
		// so at least one op is needed.
		for(int ii = -1; ii < mOps.Count; ii++) {
			BendOp op = mOps[Math.Max(ii, 0)];

			var proc = new ProcessNativeBlock();
			mMCB.Process.Data.Add(proc);

			ProcessFigureData head = proc.Info;
			if(ii>=0) {
				head.Kind = 246;
				head.SeqNo = ii + 1;
				head.Status = 1;
			}

			// The first bend line this op folds sets the pose's plane and edge. Without one,
			// NPlane, NEdge, Flip and FaceSense keep their defaults.
			Segment3DS S = Segs.FirstOrDefault(a => a.Kind==100 && op.Flexes.Contains(a.Flex));
			if(S!=null) {
				E3Plane plane = S.Plane;
				head.NPlane = S.NPlane;
				head.NEdge = S.NEdge;
				// The xor binds tighter than ?:, so Flip is 0 when exactly one of fixed or flipped
				// holds.
				head.Flip = op.IsFixed(plane) ^ op.IsFlipped ? 0 : 1;
				head.FaceSense = ii<0 ? 0 : op.PartFlip== EHandlingFlip.RotateR ? 1 : 0;
			}

			// A span of -200..300 with MappingPt X 50 gives LSpan -150, RSpan 350 and Decentering
			// 100.
			DRange fullSpan = op.XFullSpan.Translated(op.MappingPt.X);
			head.LSpan = fullSpan.Min;
			head.RSpan = fullSpan.Max;
			head.Decentering = fullSpan.Mid;
			head.Angle = ii < 0 ?0: (float)op.IntAngle;
			head.XOffset = (float)(op.Deduction / 2);
			head.Length = (float)op.DeformingLength;
			//Setup ACB
			if(op.Gauges.Length > 0) {
				BGPos bbg = op.Gauges[0];
				Vector3 v = bbg.Vec;
				head.Pullback = (float)(bbg.Pullback.Length + v.Y);
				head.BG1Y = head.BG2Y = -(float)v.Y;
				if(op.Gauges.Length > 1) head.BG2Y = -(float)op.Gauges[1].Vec.Y;
				head.BG2X = (float)(v.X - NCXCenter + op.MappingPt.X);
				head.BG1Z = (float)(v.Z + mfBGDeltaY);
				head.LeftBGFace = 1;
				if(op.Gauges.Length > 1) {
					bbg = op.Gauges[1];
					v = bbg.Vec;
					head.BG1X = (float)(v.X - NCXCenter + op.MappingPt.X);
					head.BG2Z = (float)(v.Z + mfBGDeltaY);
					head.RightBGFace = 1;
				}
			}

			//Setup tools
			if(op.Setup != null && ii>=0) {
				// Each ToolNo is the usage Id in the tool block whose span holds the mount X,
				// found by LocateUsedTool.
				var mount = op.AllMounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Die);
				if(mount != null) {
					head.DieSize = (float)mount.Length;
					head.DieDir = mount.IsFlipped ? 0 : 1;
					head.CDies++;
					proc.ToolData.Add(new ProcessToolData() {
						Type = 3,
						ToolNo = LocateUsedTool(mMCB.Tools, 3, mount.MountPt.X)
					});
				}
				mount = op.AllMounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.Punch);
				if(mount != null) {
					head.PunchDir = mount.IsFlipped ? 0 : 1;
					head.CPunches++;
					proc.ToolData.Add(new ProcessToolData() {
						Type = 2,
						ToolNo = LocateUsedTool(mMCB.Tools, 2, mount.MountPt.X)
					});
				}
				mount = op.AllMounts.FirstOrDefault(a => a.Tool.Kind == BTool.EKind.PunchHolder);
				if(mount != null) {
					head.DieBlockDir = mount.IsFlipped ? 0 : 1;
					head.CDieHolders++;
					proc.ToolData.Add(new ProcessToolData() {
						Type = 5,
						ToolNo = LocateUsedTool(mMCB.Tools, 5, mount.MountPt.X)
					});
				}

				head.CPunchHolders = 1;
				head.HolderDir = 1;
				// The slot 1 holder is always written with ToolNo 6.
				var d = new ProcessToolData() {Type = 1, ToolNo = 6};
				if(d.ToolNo == 0) Sys.Out(Flux.API.EOut.Error, $"[ToolID]/{mPunchHolder} entry missing");
				proc.ToolData.Add(d);
			}

			//Rotation and flattening
			ProcessFaceDataNative fb = new ProcessFaceDataNative();
			int nLastP = -1;
			int nLastC = -1;
			for(int ii1 = 0; ii1 < Segs.Count; ii1++) {
				Segment3DS S1 = Segs[ii1];
				if(S1.NPlane != nLastP || S1.NContour != nLastC) {
					proc.Contours.Add(fb = new ProcessFaceDataNative());
					ProcessFaceDataHeader head1 = fb.Header;
					head1.NPlane = nLastP = S1.NPlane;
					head1.NContour = nLastC = S1.NContour;
					head1.CLines = S1.Contour.Count;
					// Counts the bend entries of this contour, and the starting pose reports none
					// and omits them from its edges.
					head1.CBends = Segs.Count(a => a.NPlane == nLastP && a.NContour == nLastC && a.Kind == 100);
					if(ii == -1) head1.CBends = 0;
					head1.CEdges = head1.CLines + head1.CBends;
					if(S1.NContour == 0) {
						head1.Class = 1;
						head1.CHoles = S1.Plane.Contours.Length - 1;
						head1.CEdgesPlus = Segs.Count(a => a.NPlane == nLastP);
						if(ii == -1) head1.CEdgesPlus = Segs.Count(a => a.NPlane == nLastP && a.Kind != 100);
					}

					E3Plane plane = S1.Plane;
					// First the inverse plane transform maps flat to model, then the op's
					// zero-pose sheet maps into machine coordinates. Next the shift puts the span
					// center at X 0 and the die height at Z 0, and last comes a quarter turn about
					// Y. Points multiply on the left, so the steps apply in that order.
					matref = mAU.PlaneXfm[plane].GetInverse() * op.ZeroPoseSheet[plane].XfmToMC
						* Matrix3.Translation(-(op.XFullSpan.Mid + op.MappingPt.X), 0, -op.DieHeight)
						* Matrix3.Rotation(EAxis.Y, Math.PI / 2);
					head1.Ray = (Vector3f)(Vector3.ZAxis * matref);
					head1.Thickness = (float)mTech.Thickness;
					// Marks the contours of the plane that carries this op's bend line.
					head1.BendFlag = ii >= 0 && S1.NPlane == head.NPlane ? 1 : 0;
				}

				Segment seg = S1.Edge;
				var geom = new ProcessGeomSegData() {
					NPlane = S1.NPlane, NContour = S1.NContour, NEdge = S1.NEdge, Kind = S1.Kind,
					StartB = (Point3f)(seg.A * matref),
					EndB = (Point3f)(seg.B * matref),
					CenterB = (Point3f)(seg.Midpoint * matref),
				};

				Vector3f v = (Vector3f)(Vector3.ZAxis * mTech.Thickness * matref);
				geom.Start = geom.StartB + v;
				geom.End = geom.EndB + v;
				geom.Center = geom.CenterB + v;
				if(!S1.Plane.FlipColor) {
					BA.Swap(ref geom.Start,ref geom.StartB);
					BA.Swap(ref geom.End,ref geom.EndB);
					BA.Swap(ref geom.Center,ref geom.CenterB);
				}

				// The starting pose writes straight edges only.
				if(ii!=-1 || geom.Kind!=100) fb.Edges.Add(geom);
			}

			//Backbend marks
			if(ii > -1) {
				// Every contour of every unfolded plane goes into the Neg list when fixed equals
				// flipped, and into the Pos list otherwise. planes[iP] pairs model planes with
				// unfolder planes by index, as MakeSegment3DS does.
				for(int iP=0; iP < mAU.Planes.Count; iP++) {
					List<Pline> cs = mAU.Planes[iP];
					E3Plane plane = planes[iP];
					bool mtn = op.IsFixed(plane) == op.IsFlipped;
					List<ProcessFaceInformation> face = mtn ? proc.BendDataNeg : proc.BendDataPos;
					for(int iC = 0; iC < cs.Count; iC++) {
						ProcessFaceInformation bb = new ProcessFaceInformation() {NPlane = iP + 1, NContour = iC};
						face.Add(bb);
					}
				}
			}

			//Not fixed contours
			ProcessFaceInformation none= new ProcessFaceInformation() { NPlane = 0, NContour = 0 };
			int nContours = mMCB.Flat.Contours.Count;
			// Counts are taken before both lists are padded up to the flat contour count with one
			// shared plane 0, contour 0 entry.
			head.CFacesPos = proc.BendDataPos.Count;
			head.CFacesNeg = proc.BendDataNeg.Count;
			while(proc.BendDataPos.Count < nContours) proc.BendDataPos.Add(none);
			while(proc.BendDataNeg.Count < nContours) proc.BendDataNeg.Add(none);
		}
	}

	//To create a sequential array with serial numbers for segments in blocks. To use the host serial numbers
	//Because the VALDANO system requires it. There may be a requirement for faces that are plain in the model
	//but are bent in the part. This can happen with curved faces.
	void MakeSegment3DS() {
		// Each contour yields its straight edges and then its bend entries, so Segs is ordered by
		// plane, then contour.
		for(int ii=0; ii < mAU.Planes.Count; ii++) {
			// The counter runs across all contours of a plane, so bend entries get NEdge 1, 2, 3…
			// per plane, separate from straight-edge numbers.
			int serial = 0;
			for(int iC=0; iC < mAU.Planes[ii].Count; iC++) {
				var segs = new List<Segment3DS>();
				var fs = new List<Segment3DS>();
				Pline pl = mAU.Planes[ii][iC];
				for(int iEd=0; iEd < pl.Segs.Count(); iEd++) {
					//check for flex face duplication 
					var segm = new Segment3DS() {NPlane = ii + 1, NContour = iC, NEdge = iEd + 1, Contour = pl, Edge=pl.Segs.ElementAt(iEd)};
					segm.Plane = mTech.Model.Entities.OfType<E3Plane>().ElementAt(ii);
					segm.Kind = segm.Edge.IsCurved ? 2:1;
					// Curved edges throw, so every contour written holds straight edges only.
					if(segm.Kind == 1) Segs.Add(segm);
					else throw new NotSupportedException();

					// Overlaps where this edge is the second side become bend entries only when an
					// op of this setup bends that flex.
					var ol = mAU.Overlaps.Where(a=>a.Plane2==ii && a.Contour2==iC && a.Edge2==iEd);
					for(int iOv=0; iOv < ol.Count(); iOv++) {
						AltUnfolder.Overlap over = ol.ElementAt(iOv);
						if(!mOps.None(a=>a.Flexes.Contains(over.Flex))) {
							Segment3DS seg = new Segment3DS() {
								NPlane=segm.NPlane,NContour=segm.NContour, NEdge=segm.NEdge,
								Contour=pl, Edge=pl.Segs.ElementAt(iEd), Plane=segm.Plane
							};
							seg.Kind = 100;
							seg.mnOverlap=iOv;
							seg.Flex=over.Flex;
							seg.NOtherPlane = over.Plane1 + 1;
							seg.NOtherContour = over.Contour1;
							seg.NOtherEdge = over.Edge1 + 1;
							seg.OtherEdge=mAU.Planes[over.Plane1][over.Contour1][over.Edge1];
							seg.NEdge = ++serial; //reset segment edge numbering
							fs.Add(seg);
						}
					}
				}

				// Bend entries go after the contour's straight edges, keeping each contour one
				// contiguous run.
				segs.AddRange(fs);
				Segs.AddRange(segs); //the order is respected so -backbend- marks are optimize
			}
		}

		for(int ii=0; ii < Segs.Count; ii++) //1 based start
			Segs[ii].Id = ii + 1;
	}

	/// <summary>
	/// Clears the array and then copies as many characters as fit. Null gives all NULs, and
	/// "ABCDEF" into four chars gives "ABCD".
	/// </summary>
	private static void Copy(char[] arr, string s) {
		for(int i = 0; i < arr.Length; i++) arr[i] = (char)0;
		int count = Math.Min(s?.Length ?? 0,arr.Length);
		for(int i = 0; i < count; i++) arr[i] = s[i];
	}

	/// <summary>
	/// Returns the Id of the first usage of a block of this type whose span strictly contains fX,
	/// or 1 when none does.
	/// </summary>
	private static int LocateUsedTool(ToolBlock block, int nType, double fX) {
		for(int ii=0; ii < block.Data.Count; ii++) {
			ToolNativeBlock b = block.Data[ii];
			ToolBlockData td = b.Tool;
			if(td.Type==nType) {
				for(int ik=0; ik < b.Usage.Count; ik++) {
					UsedToolData ud = b.Usage[ik];
					// XPos 125 with Length 50 gives bounds 100 and 150, and an fX of exactly 100
					// does not match.
					double lb = ud.XPos - ud.Length/2;
					double rb = lb + ud.Length;
					if(fX > lb && fX < rb) return ud.Id;
				}
			}
		}
		return 1;
	}

	private static Pline LoadToolProfile(string name) {
		// The file is read on the first call only and then kept for later calls.
		if(mToolsCurl==null) {
			//load curve file.Sorry for hardcoding
			using(Stream file = BA.OpenRead("wad:core/bend/komatsutools.curl")) {
				mToolsCurl = (Dictionary<string, Pline[]>)AuCurl.Load(file);
			}
		}

		// An unknown name gives null, and otherwise the first profile stored under it is used.
		Pline[] pls = mToolsCurl.SafeGet(name);
		if(pls==null) return null;
		return pls.FirstOrDefault();
	}

	/// <summary>
	/// Setups are compared by reference.
	/// </summary>
	bool IsInSetup(BendOp a) => a.Setup==mSetup;
}
