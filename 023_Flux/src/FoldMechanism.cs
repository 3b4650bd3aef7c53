/*
 * Builds and animates the 3D mechanism tree of a folding machine. Make loads the tree from the
 * machine's folder and, for rotary techs, moves it into a FoldMechanism7K. Build then finds the
 * named child mechanisms and generates their meshes from machine profiles and tech settings.
 * SetPose is called per frame to set joint values and visibility from the current step. While
 * Active, property changes on the tech and the current sim stage rebuild only the affected parts.
 * The ...Red setters flag collisions on parts, and ResetAllCollisions clears all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Flux.Internal;

namespace Flux
{
	//---------------------------------------------------------------------------

	[Skip]
	public class FoldMechanism: Mechanism
	{	protected Color32 RGBSupportTable = BA.Clr(4286612100u);
		protected Color32 RGBBlade        = BA.Clr(4285235862u);
		protected Color32 RGBGripper      = BA.Clr(4288207085u);

		/// <summary>
		/// Starts at 1000 and is replaced by the tech's SimBladeLen whenever that differs. It sets
		/// the extrusion length of blades, C-frame and lower jaw, and how many table rails are
		/// added.
		/// </summary>
		protected float mBladeLen = 1000f; //current blade length
		bool mActive;
		public bool Active
		{	set
			{	if (!BA.Set(ref mActive, value)) return;
				if (mActive)
				{	mTech.PWatch(OnPropChanged);
					// Sending PlacementMoved on activation syncs mBladeLen with SimBladeLen, so
					// the meshes match the tech before the first pose.
					OnPropChanged(null, EProp.PlacementMoved);
					Stage = mTech.SimFrame.Stage;
				}
				else
				{	mTech.PUnwatch(OnPropChanged);
					Stage = null;
				}
			}
			get => mActive;
		}

		bool mCFrameVisible;

		/// <summary>
		/// The flag is kept because SetPose reapplies C-frame visibility on every pose, and it
		/// shows the frame only if this flag is set.
		/// </summary>
		public bool CFrameVisible { set => mCFrame.IsVisible = mCFrameVisible = value; }

		bool mUJawVisible;

		public bool UpperJawVisible
		{	set
			{	mUJawVisible = value;
				mUBeam.IsVisible = value;
				mLowerJaw.IsVisible = value;
				mLowerBlade.IsVisible = value;
				mUpperBlade.IsVisible = value;
				// The ENW parts are switched only when the tech uses the ENW tool; otherwise they
				// keep their current visibility.
				if (mTech.UsesENWTool)
					mENWGuide.IsVisible = mENWPlate.IsVisible = mENW.IsVisible = value;
			}
		}

		FSimStage mStage;
		FSimStage Stage
		{	set
			{	if (ReferenceEquals(mStage, value)) return;
				if (mStage != null) mStage.PUnwatch(OnPropChanged);
				if ((mStage = value) != null) value.PWatch(OnPropChanged);
			}
		}

		protected int mRailCount;

		public int RailCount => mRailCount;

		public bool BG0Red { set => mBG0.IsColliding = mBG0Jaw.IsColliding = mBG0Finger.IsColliding = value; }

		public bool BG1Red { set => mBG1.IsColliding = mBG1Jaw.IsColliding = mBG1Finger.IsColliding = value; }

		/// <summary>
		/// The front gauge fingers are assigned only for rotary machines in MakeGauges, so they can
		/// be null here.
		/// </summary>
		public bool FG0Red { set { if (mFG0Finger != null) mFG0Finger.IsColliding = value; } }

		public bool FG1Red { set { if (mFG1Finger != null) mFG1Finger.IsColliding = value; } }

		public bool CFrameRed { set => mCFrame.IsColliding = value; }

		public bool UpperJawRed { set => mUBeam.IsColliding = value; }

		public bool LowerJawRed { set => mLowerJaw.IsColliding = value; }

		public bool ENWToolRed { set => mENW.IsColliding = value; }

		/// <summary>
		/// mTopRotor and mRotorFrame are not assigned in this class, so they stay null unless a
		/// derived class sets them.
		/// </summary>
		public bool RotorRed { set { if (mTopRotor != null) mTopRotor.IsColliding = value; } }

		public bool RFrameRed { set { if (mRotorFrame != null) mRotorFrame.IsColliding = value; } }

		public bool ENWGuideRed { set => mENWGuide.IsColliding = value; }

		public bool ENWPlateRed { set => mENWPlate.IsColliding = value; }

		public bool UpperBladeRed { set => mUpperBlade.IsColliding = value; }

		public bool LowerBladeRed { set => mLowerBlade.IsColliding = value; }

		public bool TableRed { set => mSupportTable.IsColliding = value; }

		public bool GripperRed { set => mGripper.IsColliding = value; }

		/// <summary>
		/// Flags every mechanism in the subtree of each of the four ZBW carriers.
		/// </summary>
		public bool ZBWRed { set => mZBW.Enum().SelectMany(a => a.EnumTree).ForEach(a => a.IsColliding = value); }

		public Mechanism BG0 => mBG0;

		public Mechanism BG0Y => mBG0Finger;

		public Mechanism BG1 => mBG1;

		public Mechanism BG1Y => mBG1Finger;

		public Mechanism BG0Jaw => mBG0Jaw;

		public Mechanism BG1Jaw => mBG1Jaw;

		public Mechanism FG0Finger => mFG0Finger;

		public Mechanism FG1Finger => mFG1Finger;

		public Mechanism BladeY => mBladeY;

		public Mechanism BladeZ => mBladeZ;

		public Mechanism FG0X => mFG0X;

		public Mechanism FG0Y => mFG0Y;

		public Mechanism FG1X => mFG1X;

		public Mechanism FG1Y => mFG1Y;

		public Mechanism UBeam => mUBeam;

		JawMinder mJawMinder;
		JawMinder JawMinder
		{	get => mJawMinder;
			set
			{	if (value == mJawMinder) return;
				mJawMinder?.Activate(false);
				(mJawMinder = value).Activate(true);
			}
		}
		/// <summary>
		/// Decides in SetPose whether the op's crash jaw minder or its simulation jaw minder drives
		/// the jaws.
		/// </summary>
		bool mForCollision;

		protected FoldMechanism() {}

		public static FoldMechanism Make(FoldTech tech, bool collision)
		{
			using Stream stm = BA.OpenRead("mc:" + tech.FMachine.IdN + "/mechanism.curl");
			FoldMechanism mec = (FoldMechanism)AuCurl.Load(stm);
			if (tech.Rotary)
				mec = new FoldMechanism7K { Name = mec.Name, Children = mec.Children };
			mec.RootDir = "mc:" + tech.FMachine.IdN;
			mec.mForCollision = collision;
			// Build runs after RootDir and mForCollision are set. SetParents follows it so that
			// children added during Build also get parent links.
			mec.Build(tech);
			mec.SetParents();
			return mec;
		}

		//called every frame to update transforms
		public virtual void SetPose(FoldStep step,double lie)
		{	if (step is FSExternalBend)
			{	mUpperBlade.IsVisible = false;
				// For an external bend every part is hidden and no joint is moved, so joints keep
				// their values from the previous pose.
				if (mRotorFrame != null) mRotorFrame.IsVisible = false;
				mBG0.IsVisible = mBG1.IsVisible = false;
				mBG0Jaw.IsVisible = mBG1Jaw.IsVisible = false;
				mGripper.IsVisible = mBG0Finger.IsVisible = mBG1Finger.IsVisible = false;
				if (mFG0Finger != null)
					mFG0Finger.IsVisible = mFG1Finger.IsVisible = false;
				if (mZBW != null) mZBW.SelectMany(a => a.EnumTree).ForEach(a => a.IsVisible = false);
				mUBeam.IsVisible = mUpperBlade.IsVisible = mLowerBlade.IsVisible = false;
				mENWGuide.IsVisible = mENWPlate.IsVisible = mENW.IsVisible = false;
				mSupportTable.IsVisible = mLowerJaw.IsVisible = false;
				mACB.IsVisible = false;
				mCFrame.IsVisible = false;
				return;
			}
			FoldOp op = step.Op;
			// Assigning through the property activates the chosen minder; it is posed at the end
			// of this method.
			JawMinder = mForCollision ? op.CrashJM : op.SimJM;
			
			var trueBend = !(step is FSExternalBend);

			if (mRotorFrame!=null)
				mRotorFrame.IsVisible = trueBend;

			Point3 v3 = step.GripperPosEx(lie);
			mGripperY.JValue = v3.Y;
			mGripperZ.JValue = v3.Z;
			mGripper.IsVisible = trueBend;
			// A NaN X marks an unused back gauge; a null array hides both gauges.
			Point2[] bg = step.BGaugePos(lie);
			var v0 = false;
			var v1 = false;
			if (bg != null)
			{	v0 = !double.IsNaN(bg[0].X);
				v1 = !double.IsNaN(bg[1].X);
			}
			mBG0Finger.IsVisible = mBG0.IsVisible = mBG0Jaw.IsVisible = v0;
			mBG1Finger.IsVisible = mBG1.IsVisible = mBG1Jaw.IsVisible = v1;
			// BG0 is placed at X - slack and BG1 at X + slack, pushing both outward. For example,
			// with X = 200 and slack 5, BG0 goes to 195. A hidden gauge is parked at -3000 (BG0)
			// or 3000 (BG1).
			float slack = op.Settings.BGXSlack; //the movability slack is built into park and retreat positions
			if (v0)
			{	mBG0.JValue = bg[0].X - slack;
				mBG0Finger.JValue = bg[0].Y;
			}
			else
				mBG0.JValue = -3000;
			if (v1)
			{	mBG1.JValue = bg[1].X + slack;
				mBG1Finger.JValue = bg[1].Y;
			}
			else
				mBG1.JValue = 3000;
			// The mask 5 (bits 1 and 4) shows carriers 0 and 2, and the mask 10 (bits 2 and 8)
			// shows carriers 1 and 3. For example, zbw = 6 gives 6&5 = 4 and 6&10 = 2, so all four
			// are shown.
			int zbw = step.ZBWVisible(lie);
			if (bg == null) zbw = 0;
			// When an ACB is installed and the machine cannot run it alongside ZBW, bits 2 and 8
			// are cleared. For example, 15 becomes 5, which hides carriers 1 and 3.
			if (mTech.ACBInstalled && !mMC.ACBAlongsideZBW)
				zbw &= ~0xA;
			if (mZBW != null)
			{	mZBW[0].EnumTree.ForEach(a => a.IsVisible = (zbw & 5) != 0);
				mZBW[1].EnumTree.ForEach(a => a.IsVisible = (zbw & 10) != 0);
				mZBW[2].EnumTree.ForEach(a => a.IsVisible = (zbw & 5) != 0);
				mZBW[3].EnumTree.ForEach(a => a.IsVisible = (zbw & 10) != 0);
			}
			mACB.IsVisible = step.ACBVisible && mTech.ACBInstalled;
			v3 = step.BladePos(lie);
			mBladeY.JValue = v3.Y;
			mBladeZ.JValue = v3.Z;
			// The jaw opening is kept within 0..OpenHeight.
			mUBeam.JValue = step.JawPos(lie).Clamp(0, mMC.OpenHeight);
			mUBeam.IsVisible = trueBend;
			mUpperBlade.IsVisible = trueBend;
			mLowerBlade.IsVisible = trueBend;
			(mBG0Jaw.JValue, mBG1Jaw.JValue) = step.BGJaw;
			v3 = step.ENWPos(lie);
			mENWPlate.JValue = v3.Y;
			mENWGuide.JValue = v3.Z;
			// ENW parts show for any of the three ENW uses of the op, independent of the
			// tech-level flag used in UpperJawVisible.
			bool enwv = op.UsesENWTool || op.HemWithENW300 || op.ENWDownRadius;
			mENWGuide.IsVisible = enwv;
			mENWPlate.IsVisible = enwv;
			mENW.IsVisible = enwv;
			JawMinder.SetPose(step, lie);
			mSupportTable.IsVisible = trueBend;
			mLowerJaw.IsVisible = trueBend;
			mCFrame.IsVisible = (trueBend && mCFrameVisible);
		}

		public void ResetAllCollisions()
		{	BG0Red = BG1Red = FG0Red = FG1Red = CFrameRed = UpperJawRed =
			LowerJawRed = ENWToolRed = ENWPlateRed = ENWGuideRed = RotorRed = RFrameRed =
			UpperBladeRed = LowerBladeRed = TableRed = GripperRed = ZBWRed = false;
		}

		protected FoldTech mTech;
		protected FoldMachine mMC;
		protected string mFolder;

		Mechanism mUBeam, mENWGuide, mENWPlate, mENW;
		protected Mechanism mSupportTable, mLowerJaw, mTableAndGripper;
		Mechanism mGripperZ, mGripperY, mGripper;
		Mechanism mBladeZ, mBladeY, mCFrame, mUpperBlade, mLowerBlade;
		protected Mechanism mBG0, mBG0Finger, mBG1, mBG1Finger, mACB;
		protected Mechanism mFG0X, mFG0Y, mFG1X, mFG1Y, mFG0Finger, mFG1Finger;
		protected Mechanism mBG0Jaw, mBG1Jaw;
		Mechanism[] mZBW;
		protected Mechanism mTopRotor, mRotorFrame, mRotorFrameY, mRotorFrameZ;

		void Build(FoldTech tech)
		{	mMC = (mTech = tech).FMachine;
			mFolder = $@"mc:{mMC.IdN}/Model/";
			// MakeUpperJaw runs before MakeRailsAndLowerJaw, so mTableAndGripper is still null
			// here on the first build. The table shift is applied at the end of
			// MakeRailsAndLowerJaw instead.
			MakeUpperJaw(true);
			MakeENWTool(true);
			MakeRailsAndLowerJaw(true);
			MakeGrippers(true);
			MakeBlades(true);
			MakeGauges();
			MakeZBWBlades(true);
			MakeRotary();
		}

		/// <summary>
		/// Uses the first closed polyline on the FRONT layer and the first on the SIDE layer,
		/// combining them into one mesh from two views. It returns null if either is missing.
		/// </summary>
		public static CMesh GetCSMesh(Drawing2 dwg)
		{	Layer2
				fl = dwg.Layers.FirstOrDefault(a => a.Name == "FRONT"),
				sl = dwg.Layers.FirstOrDefault(a => a.Name == "SIDE");
			var frp = dwg.ClosedPlines.FirstOrDefault(a => a.Layer == fl);
			var srp = dwg.ClosedPlines.FirstOrDefault(a => a.Layer == sl);
			if (frp == null || srp == null) return null;
			return new CMeshTwoViews(new[] { srp.Pline }, Geo.TessErr, new[] { frp.Pline }, Geo.TessErr).Mesh;
		}

		/// <summary>
		/// For example, length 400 with xmid 300 ends up spanning x 100..500.
		/// </summary>
		public static CMesh GetXExtrudedMesh(Pline[] plines,double length,double xmid = 0)
		{	var m3 = Mesh3.MakeExtrusion(plines, length, true, true); //z min = 0 z max = length
			//rotate y+ by 90 so that z corresponding axis becomes x+, then rotate x+ by 90 so that y+ is facing front
			//shift from 0..length to -l/2..l/2 and shift by xmid if non-zero
			var xfm = Matrix3.Rotation(EAxis.YAxis, Math.PI / 2) * Matrix3.Rotation(EAxis.XAxis, Math.PI / 2) * Matrix3.Translation(xmid - length / 2, 0, 0);
			m3.Xform(xfm);
			return m3.ToCMesh();
		}

		void MakeBlades(bool firstBuild)
		{	if (firstBuild)
			{	mBladeZ = FindChild("BladeZ");
				mBladeY = FindChild("BladeY");
				mCFrame = FindChild("CFrame");
				mUpperBlade = FindChild("UpperBlade");
				mLowerBlade = FindChild("LowerBlade");
				mLowerBlade.SelectionProxy = new FoldBladeSelectProxy(mLowerBlade, mTech);
				mUpperBlade.SelectionProxy = new FoldBladeSelectProxy(mUpperBlade, mTech);
			}
			// The blades are 50 longer than the blade length but capped at the table length. For
			// example, 1000 gives 1050, or 1020 if TableLength is 1020. The C-frame uses the exact
			// blade length.
			float bl = (mBladeLen + 50).Clamp(0, mMC.TableLength);
			// The profile is cloned before it is moved, so the machine's upper blade profile is
			// not shifted.
			Pline lp = mMC.UpperBlade.Profile.Clone().Move(0, mMC.BladeGapZ);
			CMesh tc = GetXExtrudedMesh(new[] { lp }, bl);
			mUpperBlade.Meshes = new[] { tc };
			tc = GetXExtrudedMesh(new[] { mMC.LowerBlade.Profile }, bl);
			mLowerBlade.Meshes = new[] { tc };
			tc = GetXExtrudedMesh(new[] { mMC.CFrame.Profile }, mBladeLen);
			mCFrame.Meshes = new[] { tc };
			mCFrame.Shading = EShading.Outline;
		}

		void MakeENWTool(bool firstBuild)
		{	if (firstBuild)
			{	mENWGuide = FindChild("ENWGuide");
				mENWPlate = FindChild("ENWPlate");
				mENW = FindChild("ENW");
				mENWPlate.SelectionProxy = new UpperJawSelectProxy(mENWPlate, mTech) { ENW = true };
				mENW.SelectionProxy = new UpperJawSelectProxy(mENW, mTech) { ENW = true };
			}
			// If the tool is unused or no op needs ENW, only the tool meshes are cleared; the
			// plate and guide keep their previous meshes.
			ENWTool tool = mTech.UsesENWTool ? mTech.ENWTool : null;
			var op = mTech.Ops.FirstOrDefault(a => a.UsesENWTool || a.HemWithENW300 || a.ENWDownRadius);
			if (tool == null || op == null)
			{	mENW.Meshes = BA.NoCMeshes;
				return;
			}
			FoldMachine mc = mTech.FMachine;
			var plines = new[] { tool.Profile.Clone().Move(0, -mc.ENWPlateHeight - tool.Height) };
			var meshes = new List<CMesh>();
			// Negative composition entries are left pieces and positive ones are right pieces. For
			// example, {-200,-100,300} gives lc = 300 and rc = 300.
			int lc = 0, rc = 0; //left and right support counts
			var comp = mTech.ENWComposition;
			for (int i = 0; i < comp.Length; i++)
			{	var e = comp[i];
				if (e < 0) lc -= e;
				else rc += e;
			}
			double rx = mTech.TableShift - 82.5;
			double xmin = 99999, xmax = -99999;
			// Without gaps, all pieces are laid end to end in array order. Unpinned, they are
			// centred on ENWOffset: {-200,-100,300} with offset 0 starts at -300 and ends at 300.
			// Pinned, they start at rx - lc, so the left pieces end at rx.
			if (mTech.ENWLeftGap.IsZero() && mTech.ENWRightGap.IsZero()) //simple case
			{	if (mTech.FMachine.ENWUnpinned)
					Extrude(comp.Select(Math.Abs), -comp.Sum(Math.Abs) / 2 + mTech.ENWOffset);
				else 
					Extrude(comp.Select(Math.Abs), rx - lc);
			}
			else
			{	if (mTech.FMachine.ENWUnpinned) rx = 0;
				if (lc > 0) Extrude(comp.Where(a => a < 0).Select(Math.Abs), rx - lc - mTech.ENWLeftGap);
				if (rc > 0) Extrude(comp.Where(a => a > 0), rx + mTech.ENWRightGap);
			}
			// Places each piece from x0, centred on its own midpoint, and widens xmin/xmax so the
			// plate and guide can span every piece, including any gap between them.
			void Extrude(IEnumerable<int> pieces, double x0)
			{	foreach (int len in pieces)
				{	xmin = Math.Min(xmin, x0);
					meshes.Add(GetXExtrudedMesh(plines, len, x0 + len / 2));
					x0 += len;
					xmax = Math.Max(xmax, x0);
				}
			}
			mENW.Meshes = meshes.ToArray();
			var mesh = GetXExtrudedMesh(new[] { mc.ENWPlateProfile }, xmax - xmin, (xmax + xmin) / 2);
			mENWPlate.Meshes = new[] { mesh };
			mesh = GetXExtrudedMesh(new[] { mc.ENWGuideProfile }, xmax - xmin, (xmax + xmin) / 2);
			mENWGuide.Meshes = new[] { mesh };
		}

		void MakeGauges()
		{	mBG0 = SetupGauge("BG0", "LeftBGHolder", false, 0);
			mBG0.Shading = EShading.Outline;
			var bshift = Matrix3.Identity;
			if (mMC.IdN == 91 || mMC.IdN == 112004) bshift = Matrix3.Translation(-171, 0, 0);
			mBG1 = SetupGauge("BG1", "RightBGHolder", false, 1, bshift);
			mBG1.Shading = EShading.Outline;
			mBG0Finger = SetupGauge("BG0Y", "LeftBG", false, 0);
			mBG1Finger = SetupGauge("BG1Y", "RightBG", false, 1);
			mACB = FindChild("ACB");
			mACB.Meshes = FX.LoadCMeshes(mFolder + "ACB.mesh");
			if (mMC.Rotary)
			{	mFG0X = FindChild("FG0X");
				mFG0Y = FindChild("FG0Y");
				mFG1X = FindChild("FG1X");
				// FG1Y falls back to Dummy when the child is absent; FG0Y does not.
				mFG1Y = FindChild("FG1Y") ?? Dummy;
				// Without a front gauge the mesh name is null, so SetupGauge only looks up the
				// mechanism and adds no meshes or proxy.
				mFG0Finger = SetupGauge("FG0", mMC.HasFrontGauge ? "LeftFG" : null, true, 0);
				mFG1Finger = SetupGauge("FG1", mMC.HasFrontGauge ? "RightFG" : null, true, 1);
				// The cast throws unless a rotary machine is a FoldMachine7K.
				var mc = (FoldMachine7K)mMC;
				var xfm = Matrix3.Translation(0, mc.FrontG.PosY, 0);
				if (mMC.HasFrontGauge)
				{
				mFG0Finger.Meshes = mFG0Finger.Meshes.Select(a => a * xfm).ToArray();
				mFG1Finger.Meshes = mFG1Finger.Meshes.Select(a => a * xfm).ToArray();
				}
			}
			// The back-gauge jaws are optional; Dummy stands in when the child is absent.
			mBG0Jaw = FindChild("BG0Jaw") ?? Dummy;
			mBG1Jaw = FindChild("BG1Jaw") ?? Dummy;
		}

		void MakeGrippers(bool firstBuild)
		{	var g2m = new List<VModel>();
			FGripper g1 = mTech.Sections.First().Gripper, g2 = g1;
			// mGripper must be found before the models are built, because their selection proxies
			// reference it.
			if (firstBuild) mGripper = FindChild("Gripper");
			var model1 = new MeshVM(g1.Meshes) { Color = RGBGripper, Proxy = new FoldGripperSelectProxy(mGripper, mTech) };
			MeshVM model2 = model1;
			// With two stations, the second section's gripper fills the +x side and the first
			// section's gripper fills the -x side. With one station, the same model is used on
			// both sides.
			if (mTech.HasTwoStations)
			{	g2 = mTech.Sections.ElementAt(1).Gripper;
				model2 = new MeshVM(g2.Meshes) { Color = RGBGripper, Proxy = new FoldGripperSelectProxy(mGripper, mTech) };
			}
			FoldMachine mc = mTech.FMachine;
			// Gripper i sits at (i-1)*187+86 plus the rail shift, mirrored to both sides. For
			// example, i = 1 gives 86 and i = 2 gives 273. This uses mRailCount, so the rails must
			// be computed before this runs.
			for (int i = 1;i<=mRailCount/2;i++)
			{	double rx = (i-1)*187+86;
				rx += mc.TableRailsXShift;
				Matrix3 xfm = Matrix3.Translation(rx, -g2.FrontY, 0);
				g2m.Add(new XfmVModel(null, xfm, model2));
				xfm = Matrix3.Translation(-rx, -g1.FrontY, 0);
				g2m.Add(new XfmVModel(null, xfm, model1));
			}
			if (firstBuild)
			{	mGripperZ = FindChild("GripperZ");
				mGripperY = FindChild("GripperY");
				mGripper = FindChild("Gripper");
				mGripperY.SelectionProxy = new FoldGripperSelectProxy(mGripperY, mTech);
			}
			mGripper.CustomVM = new GroupVModel(null, g2m);
			mTech.GripperCollider = null;
		}

		public virtual void MakeRailsAndLowerJaw(bool firstBuild)
		{	if (firstBuild)
			{	mTableAndGripper = FindChild("TableAndGripper");
				mSupportTable = FindChild("SupportTable");
				mLowerJaw = FindChild("LowerJaw");
			}
			// Starting from the machine's count, two rails are added per 374 of blade length
			// beyond 813 until the count reaches 17. For example, 8 rails with a blade of 1500
			// gives 10 at 813, 12 at 1187, then stops at 1561.
			mRailCount = mMC.TableRailCount;
			double mk; for (mk=813;mk<mBladeLen && mRailCount<17;mk+=374) mRailCount+=2; //x extensions
			var g3m = new List<VModel>();
			var meshes = FX.LoadMeshes(mFolder + "Table0.mesh", true);
			Matrix3 xfm = Matrix3.Translation(-1488.5, -913, -52)*Matrix3.Rotation(Geo.P3(0,-537,0),Geo.P3(0,-537,1), Math.PI);
			g3m.Add(new XfmVModel(null, xfm, new MeshVM(meshes) { Color = RGBSupportTable }));
			meshes = FX.LoadMeshes(mFolder + "Table1.mesh", true);
			var model = new MeshVM(meshes) { Color = RGBSupportTable };
			// Index 0 is skipped because Table0 is the centre piece. Rail i sits at
			// (|i|-1)*187+179.5, mirrored for negative i. For example, 4 rails give -366.5,
			// -179.5, 179.5 and 366.5.
			for (int i = -mRailCount / 2; i <= mRailCount / 2; i++)
			{	if (i == 0) continue;
				int ri = Math.Abs(i);
				double rx = (ri-1)*187+179.5;
				if (i < 0) rx = -rx;
				xfm = Matrix3.Translation(-1309, -913, -52)*Matrix3.Rotation(Geo.P3(0,-537,0),Geo.P3(0,-537,1), Math.PI)*Matrix3.Translation(rx, 0, 0);
				g3m.Add(new XfmVModel(null, xfm, model));
			}
			mSupportTable.CustomVM = new GroupVModel(null, g3m);
			float bl = (mBladeLen + 50).Clamp(0, mMC.TableLength);
			var meshesC = new List<CMesh> { GetXExtrudedMesh(mMC.LowerJaw.Profile, bl) };
			// Heel hems add the LSupport profile at the exact blade length.
			if (mTech.Ops.Any(a => a.IsHeelHem))
				meshesC.Add(GetXExtrudedMesh(new[] { mMC.LSupport.Profile }, mBladeLen));
			mLowerJaw.Meshes = meshesC.ToArray();
			mTableAndGripper.JValue = mTech.TableShift;
		}

		/// <summary>
		/// Empty here; it is virtual so the rotary subclass created by Make can add its parts
		/// during Build.
		/// </summary>
		public virtual void MakeRotary()
		{
		}

		void MakeUpperJaw(bool firstBuild)
		{	if (firstBuild)
				mUBeam = FindChild("UBeam");
			if (mTableAndGripper != null)
			{	mTableAndGripper.JValue = mTech.TableShift;
			}
		}

		void MakeZBWBlades(bool firstBuild)
		{	FoldMachine mc = mTech.FMachine;
			// With no ZBW blades, mZBW stays null and every later rebuild also stops here.
			if (mc.ZBWBlades.Length == 0) return; //for the first and second build
			double ch = mc.ZBW.CarrierHeight;
			if (firstBuild)
			{	mZBW = new Mechanism[4];
				for (int i = 0; i < 4; i++)
				{	mZBW[i] = FindChild(new[] { "ZBWBL", "ZBWBR", "ZBWTL", "ZBWTR" }[i]);
					mZBW[i].SelectionProxy = new FoldBladeSelectProxy(mZBW[i], mTech);
				}
			}
			else if (mZBW == null)
				return;
			for (int i = 0; i < 4; i++)
			{	var kind = (ZBWMount.EKind)i;
				ZBWMount m = mTech.ZBWMounts.FirstOrDefault(a => a.Kind == kind);
				Mechanism item = mZBW[i];
				bool left = (i & 1) == 0;
				bool bottom = i < 2;
				// A single child holding the blade meshes is added once. The carrier mesh goes on
				// the item itself.
				if (item.Children == null)
					item.AddChild(new Mechanism() { Color = item.Color, ParentsCollider = true });
				var meshes = new List<CMesh>();
				ZBWCarrier c = mTech.ZBWCarriers[i];
				if (c.Installed)
				{	double xpos = (c.Length / 2f + c.Position) * (left ? -1 : 1);
					var m3 = GetXExtrudedMesh(new[] { bottom ? mc.ZBW.CarrierBProfile : mc.ZBW.CarrierTProfile }, c.Length, xpos);
					meshes.Add(m3);
				}
				item.Meshes = meshes.ToArray();
				item.Shading = EShading.Outline;
				ZBWBlade b = null;
				meshes.Clear();
				if (m != null) b = mc.ZBWBlades.FirstOrDefault(a => a.Name == m.Blade);
				if (b != null)
				{	Pline mp = b.Profile;
					// Bottom blades are lifted by the carrier height. Top blades are mirrored
					// vertically, placed at BladeGapZ minus the carrier height, and reversed.
					if (m.IsBottom)
						mp = mp.Clone().Move(0, ch);
					else
						mp = mp.Clone().Xform(Matrix2.VMirror).Move(0, mc.BladeGapZ - ch).Reverse();
					double cp = c.Position;
					foreach (var s in m.Spans)
						meshes.Add(GetXExtrudedMesh(new[] { mp }, s.Length, (s.Mid+cp)*(m.IsLeft?-1:1)));
				}
				item.Children[0].Meshes = meshes.ToArray();
			}
		}

		void OnPropChanged(object sender, EProp prop)
		{	switch (prop)
			{	case EProp.Vis:					Stage = mTech.SimFrame.Stage; break;
				case EProp.ENWComposition:
				// While a solution is being applied, the rebuild is deferred through BA.After
				// instead of running immediately.
				case EProp.SimENWOffset:		if (!mTech.ApplyingSolution) MakeENWTool(false);
												else BA.After(1, () => MakeENWTool(false)); break;
				case EProp.TableShift: MakeUpperJaw(false); if (mTech.UsesENWTool) MakeENWTool(false); break;
				case EProp.AreBladesFront:
				case EProp.RotationAngle:		MakeZBWBlades(false); break; 
				case EProp.ZBWItems:			MakeZBWBlades(false); break;
				case EProp.HeelHem:				MakeRailsAndLowerJaw(false); break;
				case EProp.SimBladeLen:
				// A change in blade length rebuilds blades, then rails, then grippers. The
				// grippers come last because they read the rail count that MakeRailsAndLowerJaw
				// computes.
				case EProp.PlacementMoved:		if (mBladeLen.EQ(mTech.SimBladeLen)) break;
												mBladeLen = mTech.SimBladeLen;
												MakeBlades(false); MakeRailsAndLowerJaw(false); MakeGrippers(false); break;
			}
		}

		/// <summary>
		/// Meshes are loaded only if the mechanism has no geometry yet, while the selection proxy
		/// is replaced on each call. CollideBias is a small offset, negative in x for gauge 0 and
		/// negative in y for front gauges.
		/// </summary>
		Mechanism SetupGauge(string name,string mesh,bool front,int nbg,Matrix3 xfm = null)
		{	Mechanism mc = FindChild(name);
			if (mesh != null)
			{	if (mc.Geometry == null)
				{	mc.Meshes = FX.LoadCMeshes(mFolder + mesh + ".mesh", xfm);
					mc.CollideBias = Geo.V3(nbg==0? -0.01: 0.01, front? -0.05: 0.05,-0.05);
				}
				mc.SelectionProxy = new FoldBGSelectProxy(mc, mTech, front, nbg);
			}
			return mc;
		}
	}
}
