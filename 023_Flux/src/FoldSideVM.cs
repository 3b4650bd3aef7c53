/*
 * Builds the view of one fold section: the part in machine space at its first op's zero pose, plus
 * a cyan slab of gauge and centering shadows. The constructor copies the zero pose's transforms
 * and meshes into a fresh pose sheet, wraps its entities in a group under a transform to machine
 * space, and keeps their combined bound. Shadow outlines are collected in a list and extruded into
 * one mesh; rotary techs choose back or front gauge shadows from the loading side and add a center
 * circle and, when the section has a center shift, a rotated cross, while other techs get the
 * section's gauge shadows only. Draw shows the slab; the part is the single child.
 */
using Flux.Internal;

namespace Flux
{
	using static Geo;

	class FoldSideVM : VModel
	{
		FoldSection mSection;
		VModel		mChild;
		Bound3		mBound;
		Mesh3		mBGMesh;

		const string cLeftFingerBG	= "M-22.5,5H-18A-15.3345,11.9825,4,0,1A-7.9228,16.2178,4,1,0A0,17,4,0,1V27.5H-22.5Z";
		const string cLeftCornerBG	= "M0,0H10V30H-12.5V-10H0Z";
		const string cLeftNotchBG	= "M0,0V40H-22.5V0Z";

		struct	Shadows
		{
			public	List<Pline>	plines;
		}

		public FoldSideVM( FoldSection fs ) : base(fs)
		{
			mSection = fs;

			PoseSheet	pose = mSection.FTech.CreatePoseSheet(mSection.Ops[0].SeqNo, 0);
			PoseSheet	zero = mSection.Ops[0].ZeroPoseSheet;

			// Relies on the new pose sheet and the zero pose sheet listing the same entities in
			// the same order.
			for( int i=0; i<pose.Entries.Count; i++ )
			{
				pose.Entries[i].Xfm  = zero.Entries[i].Xfm;
				pose.Entries[i].Mesh = zero.Entries[i].Mesh;
			}
			var	mOpMeshes	= pose.Entries.Select(Entity3VM.Make).ToArray();
			var	mGVM		= new GroupVModel("Model", mOpMeshes);
			mChild			= new XfmVModel("ToMCSpace", pose.XfmToMC, mGVM);
			mBound			= new Bound3(pose.Entries.Select( a => a.Bound ));

			var 	r	 = new Shadows();

			r.plines		  = new List<Pline>();

			if( mSection.FTech.Rotary )
			{
				FoldTech	ft  = mSection.FTech;
				E3Plane		pln = ft.Model.Baseplane;
				var			ctr	= ft.Centering;
				var			pt  = (ctr.Center * zero[(E3Thick)pln].XfmToMC).Org;
				var			ld  = ft.Loading;
				bool		hasRight = !ld.FromKB40 && mSection.PrevSide==null;

				void GenerateLeftCornerBGData()
				{
					var plc = new Pline( cLeftCornerBG );
					// Mirroring flips the outline's winding, so Reverse restores it; the right
					// copy mirrors the already mirrored one again.
					var prc = plc.Clone().Xform(Matrix2.VMirror).Reverse();
					var plr = prc.Clone().Xform(Matrix2.HMirror).Reverse();

					double	localYMin = ctr.GaugingOutline.Bound.YMin;
					prc.Move(pt.X + ctr.Left .X, pt.Y + ctr.Left .Y + localYMin);
					plr.Move(pt.X + ctr.Right.X, pt.Y + ctr.Right.Y + localYMin);

					r.plines.AddM(prc,plr);
				}

				// && binds tighter than ||, so recentering alone is enough to use the section's
				// gauge shadows.
				if( hasRight && ld.AtBack || mSection.DoRecenter )
				{
					AddGaugeShadows(ref r);
				}
				else if( hasRight && ld.AtFront )
				{
					GenerateLeftCornerBGData();
				}

				// Center shadow
				var p = (Point2)pt + mSection.CenterShift;		// This is in MC space too
				// Circle of radius 48 at the part center moved by the section's center shift.
				r.plines.Add(Pline.MakeCircle(P2(p.X, p.Y), 48));

				// Part of center notch shadow
				if( !mSection.CenterShift.IsZero )
				{
					Pline centerShadowPart = new Pline( "M-7,-40H7V-7H40V7H7V40H-7V7H-40V-7H-7Z" ).Rotate(Math.PI/4).Move(pt.X,pt.Y);
					r.plines.Add(centerShadowPart);
				}
			}
			else
			{
				AddGaugeShadows(ref r);
			}

			// The extruded slab is shifted 10 down along Z after extrusion.
			Mesh3 m	= Mesh3.MakeExtrusion(r.plines.ToArray(), 20, true, true, 0);
				  m.Xform(Matrix3.Translation(0,0,-10));
			mBGMesh = m;
		}

		void AddGaugeShadows(ref Shadows r)
		{
			var p = new Pline( mSection.BGFinger ? cLeftFingerBG :
							   mSection.BGCorner ? cLeftCornerBG : cLeftNotchBG );
			// The outline describes a left gauge, so the right one is its horizontal mirror with
			// winding restored.
			var q = p.Clone().Xform(Matrix2.HMirror).Reverse();
			// It's always a left notch/corner/finger

			p.Move(mSection.BGLeft .X, -mSection.BGLeft .Y + mSection.StartYDepth);
			q.Move(mSection.BGRight.X, -mSection.BGRight.Y + mSection.StartYDepth);

			r.plines.AddM(p,q);
		}

		public override void Draw()
		{
			Lux.Color = Color32.Cyan;

			if( mBGMesh != null )
				Lux.DrawMesh(mBGMesh);
		}

		public override VModel GetChildVM( int n )
		{
			return n != 0 ? null : mChild;
		}

		public Bound3 Bound => mBound;
	}
}
