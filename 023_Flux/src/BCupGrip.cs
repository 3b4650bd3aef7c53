/*
 * Describes a suction-cup or magnetic gripper through cup positions, cup types, optional cup
 * groups, sensors and timing values, and derives cached geometry from them: hull, footprint bound,
 * mechanism, colliders and mass properties. None of these caches is cleared when CupPos, CupType
 * or Radius change afterwards. A grip is checked against a part footprint by mapping each cup,
 * shifted so Midpoint is the origin, through the grip transform; GetLeakyCups, TurnLeakyCupsOff
 * and PlaceUsingNFP build on this. Cup states follow one rule throughout: 1 is active, 0 is
 * switched off (drawn yellow), 2 is always off (hidden and left out of colliders). Static members
 * hold the catalog of all grippers, rebuilt when the models folder changes or GripSource changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Immutable;

namespace Flux
{
	//=================================================================================BCupGrip

	public class BCupGrip : BGripper
	{
		/// <summary>
		/// Cup centres in the gripper plane; index ii matches CupType, CupGroup, CupState and the
		/// socket named Cup{ii+1}.
		/// </summary>
		public Point2[] CupPos;
		/// <summary>
		/// Suction cup names resolved through BSuctionCup; the Cup property and PostLoad use only
		/// the first entry.
		/// </summary>
		public string[] CupType;
		/// <summary>
		/// Group id per cup; treated as grouping only when HasCupGroups holds.
		/// </summary>
		public int[] CupGroup;
		/// <summary>
		/// Sensor centres; used only when Magnetic is set, see HasSensors.
		/// </summary>
		public Point2[] SensorPos;
		private BSuctionCup _cup;
		/// <summary>
		/// Added to ZCup to give the cup contact height in ConvexHull.
		/// </summary>
		public float DZCup;
		/// <summary>
		/// Built on first use of DefaultConfig.
		/// </summary>
		private BCupGripConfig _defaultConfig;
		/// <summary>
		/// Stays zero until FPBound first computes it.
		/// </summary>
		private Bound2 _fpBound;
		[NonSerialized]
		private bool? _isOffset;
		public bool Magnetic;
		/// <summary>
		/// Fallback cup radius; PostLoad fills it from the first cup type when it loads as zero.
		/// </summary>
		public float Radius;
		public float TPickup;
		public float TReleaseNoVacuum;
		public float TReleaseNoStop;
		/// <summary>
		/// Any positive value adds one extra step to the grip frame and one extra suction mount.
		/// </summary>
		public float TSeparation;
		/// <summary>
		/// Height of the cup sockets in the mechanism.
		/// </summary>
		public float ZCup;

		/// <summary>
		/// Nil marks the midpoint as not yet computed.
		/// </summary>
		Point2 _midpoint = Point2.Nil;

		/// <summary>
		/// Default (uninitialised) until Subsets first fills it.
		/// </summary>
		private ImmutableArray<BCupGripConfig> _subsets;

        public override Polyhedron ConvexHull
        {
            get
            {
                // Hull points are the wrist origin, the four corners of the cup bound grown by
                // Radius at the cup height, and the points of the first model mesh.
                if (_convexHull == null)
                {
					List<Point3> poly = new List<Point3>() { Point3.Zero };
					Bound2 bound = new Bound2(CupPos).InflatedL(Radius);
					float z = DZCup + ZCup;

					poly.AddRange(Geo.P3(bound.XMin, bound.YMin, z, bound.XMax, bound.YMin, z, bound.XMax, bound.YMax, z, bound.XMin, bound.YMax, z));
					poly.AddRange(ProtoMech.Geometry.GetMeshes()[0].Pts.Select(a => (Point3)a));
					_convexHull = new ConvexHullMaker(poly).Process();
				}
                return _convexHull;
            }
        }

        /// <summary>
        /// Returns the first cup type only; mixed-type grippers pick per-cup types from a config.
        /// </summary>
        public BSuctionCup Cup { get { return _cup ?? (_cup = BSuctionCup.Get(CupType[0])); } }

        public BCupGripConfig DefaultConfig { get { return _defaultConfig ?? (_defaultConfig = new BCupGripConfig(this)); } }
		/// <summary>
		/// This gripper takes no arguments.
		/// </summary>
		public override IReadOnlyList<double> DefaultArgs { get { return BA.NoDoubles; } }
		public Bound2 FPBound
		{
			get
			{
				// Unions each cup's footprint bound moved to its position. The type index is
				// clamped, so with 4 cups and 2 types cups 2 and 3 both use type 1.
				if (_fpBound.IsZero)
					for (int ii = 0; ii < CupPos.Length; ii++)
					{
						BSuctionCup cup = BSuctionCup.SafeGet(CupType[IntExtensions.Clamp(ii, 0, CupType.Length - 1)]);
						Bound2 bound = cup.Footprint.Bound.Translated(CupPos[ii].X, CupPos[ii].Y);
						if (ii == 0) _fpBound = bound;
						else _fpBound.Union(bound);
					}
				return _fpBound;
			}
		}
		public Size2 FPSize { get { return FPBound.Size; } }
		/// <summary>
		/// Example: CupGroup {1,1,2,2} for four cups counts as grouped; {3,3,3,3} or a null array
		/// does not.
		/// </summary>
		public bool HasCupGroups { get { return CupGroup != null && CupGroup.Length == CupPos.Length && !CupGroup.AllSame(); } }
		private bool HasSensors { get { return Magnetic && !ArrayExtensions.IsBlank(SensorPos); } }
		public int[] GetActiveGroups(BCupGripConfig config)
		{
            // Without groups every cup belongs to the single group 1.
            if (!HasCupGroups)
                return new int[] { 1 };

            if (config == null)
				config = DefaultConfig;

			List<int> groups = new List<int>();
			// Collects the group ids of cups in state 1, without duplicates and in ascending
			// order. Example: CupGroup {1,1,2,3} with CupState {0,0,1,1} gives {2,3}.
			for (int ii = 0; ii < config.CupState.Length; ii++)
				if (config.CupState[ii] == 1)
					groups.Add(CupGroup[ii]);
			return groups.Distinct().Sorted().ToArray();
		}
		public bool IsOffset
		{
			get
			{
				if (!_isOffset.HasValue)
				{
					// The gripper counts as offset when the bound of the cup positions after
					// InflatedF(0.85) does not straddle the origin on both axes.
					Bound2 bound = new Bound2(CupPos).InflatedF(0.85);
                    _isOffset = bound.XMin > 0 || bound.XMax < 0 || bound.YMin > 0 || bound.YMax < 0;
                }
				return _isOffset.Value;
			}
		}
		public int NCups { get { return CupPos.Length; } }
		/// <summary>
		/// The sub-grippers: one config for each combination of cup groups short of all of them.
		/// A gripper without groups has none.
		/// </summary>
		public ImmutableArray<BCupGripConfig> Subsets
		{
			get
			{
				if (_subsets.IsDefault)
				{
					var list = new List<BCupGripConfig>();
					if (HasCupGroups)
					{
						var groups = GetActiveGroups(null);
						// Masks run from 1 to 2^n-2, skipping the empty and the full set; each cup
						// takes the bit of its group's index. Example: 3 groups give masks 1 to 6,
						// so six configs.
						for (int mask = 1; mask < (1 << groups.Length) - 1; mask++)
							list.Add(new BCupGripConfig(this, CupGroup.Select(g => (mask >> Array.IndexOf(groups, g)) & 1).ToArray()));
					}
					_subsets = list.ToImmutableArray();
				}
				return _subsets;
			}
		}
		/// <summary>
		/// Centre of the cup bounding box, computed once; cup coordinates are shifted by it before
		/// transforms.
		/// </summary>
		public virtual Point2 Midpoint { get { return _midpoint.IsNil ? _midpoint = (Point2)new Bound2(CupPos).Midpoint : _midpoint; } }
		public override Mechanism ProtoMech
		{
			get
			{
				// Built once and frozen: sockets Cup1..CupN at ZCup each carry a clone of the
				// first cup type, and each sensor gets a yellow cylinder of radius 6 and height
				// DZCup on its own socket.
				if (_protoMech == null)
				{
					Mechanism root = new Mechanism()
					{
						Name = "CUPGRP:" + Name,
						Color = BCellTech.ClrGripper,
						Geometry = new FileGeometry("bgrip:Models/" + Name + ".mesh"),
						Sockets = new Dictionary<string, Point3>()
					};
					for (int ii = 0; ii < NCups; ii++)
					{
						root.Sockets[$"Cup{ii + 1}"] = Geo.P3(CupPos[ii].X, CupPos[ii].Y, ZCup);
						Mechanism cm = Cup.ProtoMech.Clone(root);
						cm.ConnectTo = $"Cup{ii + 1}";
						root.AddChild(cm);
					}
					if (HasSensors)
					{
						CMesh mesh = Mesh3.MakeExtrusion(new[] { Pline.MakeCircle(Point2.Zero, 6) }, DZCup, true, true).ToCMesh();
						for (int ii = 0; ii < SensorPos.Length; ii++)
						{
							string name = $"Sensor{ii + 1}";
							var p = SensorPos[ii];
							root.Sockets[name] = Geo.P3(p.X, p.Y, ZCup);
							Mechanism cm = new Mechanism() { Name = name, ConnectTo = name, Meshes = new[] { mesh }, Color = Color32.Yellow };
							root.AddChild(cm);
						}
					}
					_protoMech = root;
					_protoMech.IsFrozen = true;
				}
				return _protoMech;
			}
		}
		/// <summary>
		/// Lists cups whose Magnet flag matches this gripper's.
		/// </summary>
		public virtual IEnumerable<BSuctionCup> PossibleCups { get { return BSuctionCup.All.Where(a => a.Magnet == Magnetic); } }
		public bool HasBuildPlan { get { return BA.ExistsRead(_buildPlan); } }
		/// <summary>
		/// Path of the build plan PDF in the gripper data store, keyed by Name.
		/// </summary>
		private string _buildPlan { get { return "bgrip:BuildPlan/" + Name + ".pdf"; } }

		public bool HasZipPackage { get { return BA.ExistsRead(_zipPackage); } }
        /// <summary>
        /// Path of the packaged ZIP, keyed by Name like the PDF.
        /// </summary>
        private string _zipPackage { get { return "bgrip:BuildPlan/" + Name + ".zip"; } }

        public ImmutableArray<BNC.GripFrame> GetGripFrames(int csGripper, string name)
		{
			var list = new List<BNC.GripFrame>();
            // One step per cup plus one when TSeparation is positive; 4 cups with separation give
            // 5 steps, matching the mount count of GetSuctionMounts.
            int nSteps = CupPos.Length + (TSeparation > 0 ? 1 : 0);
            list.Add(new BNC.GripFrame(name ?? Name, Magnetic ? 'M' : 'G', Weight, Size,
				ZCup - Size.Z, TPickup, TReleaseNoVacuum, TReleaseNoStop, csGripper, nSteps));

			return list.ToIArray();
		}
		/// <summary>
		/// Emits one mount per cup in cup order. The code number is the 1-based position of the
		/// cup's type in cups, so a type missing from that list yields 0. The type index wraps
		/// modulo the config's type count.
		/// </summary>
		public ImmutableArray<BNC.SuctionMount> GetSuctionMounts(BCupGripConfig config, IList<BSuctionCup> cups)
		{
			var list = new List<BNC.SuctionMount>();
			for (int ii = 0; ii < CupPos.Length; ii++)
			{
				BSuctionCup cup = BSuctionCup.SafeGet(config.CupType[ii % config.CupType.Length]);
				int cs = cups.IndexOf(cup) + 1;
				list.Add(new BNC.SuctionMount(cs, CupPos[ii], Magnetic ? 3 : 1));
			}
			// Extra mount at the origin matching the extra separation step in GetGripFrames.
			if (TSeparation > 0)
				list.Add(new BNC.SuctionMount(-1, Point2.Zero, 1));
			return list.ToIArray();
		}
		/// <summary>
		/// Cup indexes are offset by nBase. Group ids come from GetActiveGroups(null), so a group
		/// appears only if a cup of it is active in the default config.
		/// </summary>
		public ImmutableArray<BNC.SuctionGroup> GetSuctionGroups(int nBase)
		{
			List<BNC.SuctionGroup> list = new List<BNC.SuctionGroup>();
            if (HasCupGroups)
			{
				var groups = GetActiveGroups(null);
                foreach (int group in groups)
				{
                    List<int> indexes = new List<int>();
					for (int ii = 0; ii < CupGroup.Length; ii++)
                        if (CupGroup[ii] == group)
                            indexes.Add(ii);

                    list.Add(new BNC.SuctionGroup(Magnetic ? 'M' : 'G', group, indexes.Select(a => a + nBase)));
                }
            }
			else
			{
                // Without groups, one group 1 lists every cup.
                list.Add(new BNC.SuctionGroup(Magnetic ? 'M' : 'G', 1, IntExtensions.Generate(NCups).Select(a => a + nBase)));
            }
			return list.ToIArray();
		}
		/// <summary>
		/// Returns false when there are no sensors. Otherwise returns true only when every sensor,
		/// placed like the cups in GetLeakyCups, lies outside all outer loops of the footprint or
		/// inside a hole; the first sensor over material returns false.
		/// </summary>
		public bool GetSensorMissed(BendOp op, IGripSource source)
		{
			if (ArrayExtensions.IsBlank(SensorPos))
				return false;

			Matrix3 gupXfm = source.GripperHoldXfm;

			Drawing2 dwg = op.GetFootprint(source.GripperPlane);

            List<Pline> list = dwg.ClosedPlines.Select(a => a.Pline).ToList();
			List<Pline> outers = list.Where(a => a.IsOuter).ToList();
            List<Pline> inners = list.Where(a => !a.IsOuter).ToList();

			for (int ii = 0; ii < SensorPos.Length; ii++)
			{
				Point2 p = SensorPos[ii].Move(-Midpoint.X, -Midpoint.Y);
                Point2 center = (Point2)((Point3)p * gupXfm);
                bool ok = outers.None(a => a.QContains(center)) || inners.Any(a => a.QContains(center));
				if (!ok)
					return false;
			}
			return true;
		}
		public (bool[] isLeaky, bool doesCrash) GetLeakyCups(BSeparatorInfo info, IGripSource source, bool dumpDwg = false, bool useAllCups = false)
		{
            var dwg = info.Sheet.Dwg;
			var cell = info.Deposit.Cell;
			var gripperCS = info.GripperCS;
			// Takes the drawing from the separator's sheet and the transform from its gripper
			// coordinate system.
			return GetLeakyCups(dwg, cell, source, Matrix3.To(ref gripperCS), dumpDwg, useAllCups);
        }
        public (bool[] isLeaky, bool doesCrash) GetLeakyCups(BendOp op, IGripSource source, bool dumpDwg = false, bool useAllCups = false)
        {
            // Takes the footprint on the gripper plane and the source's hold transform.
            return GetLeakyCups(op.GetFootprint(source.GripperPlane), op.Tech.Cell, source, source.GripperHoldXfm, dumpDwg, useAllCups);
        }
        /// <summary>
        /// Returns per-cup leak flags in cup order and whether the active cup skirts crash the part
        /// outline. Relies on source.GripConfig being a BCupGripConfig with an entry per cup
        /// position.
        /// </summary>
        private (bool[] isLeaky, bool doesCrash) GetLeakyCups(Drawing2 dwg, BCellTech cell, IGripSource source, Matrix3 gripXfm, bool dumpDwg = false, bool useAllCups = false)
        {
			double r = Radius;
            List<Pline> list = dwg.ClosedPlines.Select(a => a.Pline).ToList();
            List<Pline> outers = list.Where(a => a.IsOuter).ToList();
            List<Pline> inners = list.Where(a => !a.IsOuter).ToList();

			BCupGripConfig config = source.GripConfig as BCupGripConfig;
			var cups = new List<(Point2 cupPos, double cupRad, Pline footprint, Pline skirt, bool active, bool leaky)>();
			var gargs = cell.GripperBC.Args;
			var cityos = GetCupPos(gargs);
			for (int ii = 0; ii < cityos.Length; ii++)
			{
				// Cup positions come from GetCupPos with the cell gripper's args and are centred
				// on Midpoint before the transform.
				Point2 pos = cityos[ii].Move(-Midpoint.X, -Midpoint.Y);
				// For S grippers a non-zero first argument turns the layout 180 degrees by
				// negating both coordinates.
				if (this is BGripperS && !gargs[0].IsZero())        //S type mounted flipped
					pos = new Point2(-pos.X, -pos.Y);
				Point2 p = (Point2)((Point3)pos * gripXfm);
				// With useAllCups every cup except those in state 2 is tested.
				bool active = config.CupState[ii] == 1 || (useAllCups && config.CupState[ii] != 2);
				BSuctionCup cup = BSuctionCup.SafeGet(config.CupType[ii]);
				double cupRad = cup.Radius;
				// Cups with no radius of their own use the gripper's Radius.
				if (cupRad.IsZero())
					cupRad = r;

				cups.Add((p, cupRad, cup.FootprintP.Clone().Move(p.X, p.Y), cup.GetSkirtP(5).Move(p.X, p.Y), active, false));
			}

			// Opens the outlines, numbered cup footprints and skirts in an editor for inspection.
			if (dumpDwg)
			{
				var b = new DwgBuilder();
				b.Add(list);
				b.Add(cups.Select(a => a.footprint), Color32.Red);
				for (int ii = 0; ii < cups.Count; ii++)
					b.AddText(cups[ii].cupPos, ii.ToString(), 5, Color32.Black, ETextAlign.Center, 0);
				b.Add(cups.Select(a => a.skirt), Color32.Yellow);
				b.Edit();
			}

			//determine cups in the air
			for (int ii = 0; ii < cups.Count; ii++)
			{
				var cup = cups[ii];
				// Only active suction cups are tested; magnetic cups are never flagged here.
				if ((cup.active && !Magnetic))
				{
                    double sq = cup.cupRad * cup.cupRad;
                    // A cup leaks when its centre is outside every outer loop, inside a hole, or a
                    // hole's P1 point is within the cup radius. Example: radius 10 gives sq 100; a
                    // hole P1 at distance 9 (81) flags the cup.
                    bool cupLeaks = outers.None(a => a.QContains(cup.cupPos)) ||
                                    inners.Any(a => a.QContains(cup.cupPos)) ||
                                    inners.Any(a => a.P1.DistToSq(cup.cupPos) < sq);
                    if (cupLeaks)
                    {
                        cup.leaky = true;
                        // The tuple is a value copy, so it must be written back to take effect.
                        cups[ii] = cup;
                    }
                }
            }


			// All still-sound active footprints are tested together first; each one is tested
			// alone only if that combined test crashes, which marks only the cups that actually
			// cross an edge.
			var leakies = cups.Where(a => a.active && !a.leaky).Select(a => a.footprint).ToList();		//don't include those that are already leaky
			if (leakies.Count > 0)
			{
				bool crashing = PlinesCrasher.Crashing(list, Vector2.Zero, leakies, Vector2.Zero, true);
				if (crashing)
					for (int ii = 0; ii < cups.Count; ii++)
					{
						var cup = cups[ii];
						if (cup.active && !cup.leaky && !Magnetic)
						{
							bool crashingOne = PlinesCrasher.Crashing(list, Vector2.Zero, new Pline[] { cup.footprint }, Vector2.Zero, true);
							if (crashingOne)
							{
								cup.leaky = true;
								cups[ii] = cup;
							}
						}
                    }
            }

			var isLeaky = cups.Select(a => a.leaky).ToArray();
			// The crash result is reported only for suction grippers with no leaky cup, testing
			// the skirts of all active cups against the outlines.
			bool doesCrash = !Magnetic && 
							isLeaky.AnyTrue() == false && 
							PlinesCrasher.Crashing(list, Vector2.Zero, cups.Where(a => a.active).Select(a => a.skirt).ToList(), Vector2.Zero, true);

			return (isLeaky, doesCrash);
		}
		/// <summary>
		/// The base layout ignores the arguments; derived grippers can move cups by them.
		/// </summary>
		public virtual Point2[] GetCupPos(double[] gripargs)
		{
			return CupPos;
		}

		Collider[] _colliders = null;
		/// <summary>
		/// A result is cached only for a null config; each call with a config builds a fresh
		/// collider. The cup index is parsed from the socket key after its first three characters,
		/// so Cup3 gives 2.
		/// </summary>
		public override IEnumerable<Collider> GetCollider(IReadOnlyList<double> args, BGripConfig gconfig)
		{
			var config = (BCupGripConfig)gconfig;
			if (_colliders == null || config != null)
			{
				List<Mesh3> meshes = new List<Mesh3>() { ProtoMech.Collider.ToMesh() };
				foreach (var kp in ProtoMech.Sockets)
				{
					int iCup = kp.Key.Substring(3, kp.Key.Length - 3).ToInt() - 1;
					bool process = true;
					BSuctionCup cup = Cup;
					// Cups outside the config's range keep the default cup and are always
					// included.
					if (config != null && iCup.Between(0, config.CupState.Length - 1))
					{
						process = config.CupState[iCup] != 2;
						cup = BSuctionCup.SafeGet(config.CupType[iCup]);
					}
					if (process)
					{
						Vector3 v = (Vector3)kp.Value;
						// Cup colliders sit one unit below their socket.
						v.Z -= 1;
						Mesh3 c = new Collider(cup.Collider, Matrix3.Translation(v)).ToMesh();
						meshes.Add(c);
					}
				}
				var cc = new[] { new Collider(meshes) };
				if (config != null)
					return cc;
				_colliders = cc;
			}
			return _colliders;
		}

		protected MassProps _massProps = null;
		/// <summary>
		/// Computed once from the mechanism meshes, scaled to Weight and shifted so the centre of
		/// mass is at the origin; args are ignored.
		/// </summary>
		public override MassProps GetMassProps(IReadOnlyList<double> args)
		{
			if (_massProps == null)
			{
				var meshes = ProtoMech.Meshes.ToArray();
				var ident = BA.MakeArray(Matrix3.Identity, meshes.Length);
				MassProps mp = new MassProps(meshes, ident, 1.0);
				mp.Mass = Weight;
				_massProps = mp.Shifted(Geo.V3(-mp.CM.X, -mp.CM.Y, -mp.CM.Z));
			}
			return _massProps;
		}
		public override float GetPayload(BendCellSettings settings, BGripConfig gconfig = null)
		{
			var config = (BCupGripConfig)gconfig ?? DefaultConfig;
			double payload = 0;
			for (int ii = 0; ii < config.CupType.Length; ii++)
				if (config.CupState[ii] == 1)
					payload += BSuctionCup.SafeGet(config.CupType[ii]).Payload;
			// Sum of state-1 cup payloads over ten times the safety factor. Example: cups of 30
			// and 50 with factor 2 give 80/20 = 4.0.
			payload /= 10.0 * settings.GripPayloadSafetyFactor;
			return (float)payload.Round(2);
		}
		/// <summary>
		/// Reads the gripper from the Data entry, then writes the Mesh entry to the models folder
		/// and the optional PDF and ZIP entries to the build plan folder, all named after the
		/// gripper.
		/// </summary>
		public static BCupGrip LoadFXBGrip(string file)
		{
			using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read))
			{
				using (var za = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read, false))
				{
					var gr = (BCupGrip)za.GetObject("Data");
					// The name is checked before it is used to build file paths.
					if (gr == null || !IsPlainFileName(gr.Name))
						throw new InvalidDataException("Invalid gripper name in " + file);
					var mesh = za.GetData("Mesh");
					using (var os = BA.OpenWrite("bgrip:Models/" + gr.Name + ".mesh"))
                    {
						os.Write(mesh, 0, mesh.Length);
                        var pdf = za.GetData("PDF");
                        if (pdf != null)
                        {
                            using (var os2 = BA.OpenWrite("bgrip:BuildPlan/" + gr.Name + ".pdf"))
							{
								os2.Write(pdf, 0, pdf.Length);
                            }
                        }
                        var zip = za.GetData("ZIP");
                        if (zip != null)
                        {
                            using (var os2 = BA.OpenWrite("bgrip:BuildPlan/" + gr.Name + ".zip"))
                            {
                                os2.Write(zip, 0, zip.Length);
                            }
                        }

                        return gr;
					}
				}
			}
		}
		/// <summary>
		/// Rejects blank names, dot names, invalid file name characters, slashes and colons, so the
		/// built path names a file directly in the target folder.
		/// </summary>
		private static bool IsPlainFileName(string name)
		{
			if (name.IsBlank() || name == "." || name == "..")
				return false;
			if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
				return false;
			return true;
		}
		/// <summary>
		/// Returns a transform with the origin moved so the cup skirts, grown by safety, fit the
		/// grip plane, or null when no candidate region remains. The new origin is rounded to 0.1
		/// and keeps its Z.
		/// </summary>
		public Matrix3 PlaceUsingNFP(E3Plane gripPlane, Matrix3 gripXfm, int safety, BCupGripConfig config = null, bool dumpDwg = false)
		{
			CoordSystem oldCS = gripXfm.ToCS();
			var org = Point3.Zero;

			// Places the skirt of each active cup with the given origin; with no config all cups
			// are active and use the default cup.
			List<Pline> GetPlines(Point3 origin)
			{
                CoordSystem cs = oldCS.WithOrg(origin);
                Matrix3 xfm = Matrix3.To(ref cs);
                List<Pline> plines = new List<Pline>();

				var cityos = CupPos;
				// S grippers take their layout from their default arguments.
				if (this is BGripperS spike)
					cityos = GetCupPos(spike.DefaultArgs.ToArray());

                for (int ii = 0; ii < cityos.Length; ii++)
				{
					Point2 pos = cityos[ii].Move(-Midpoint.X, -Midpoint.Y);
					Point2 p = (Point2)((Point3)pos * xfm);
					bool active = true;
					BSuctionCup cup = Cup;
					if (config != null && ii < config.CupState.Length)
					{
						active = config.CupState[ii] == 1;
						cup = BSuctionCup.Get(config.CupType[ii]) ?? Cup;
					}
					if (active)
						plines.Add(cup.GetSkirtP(safety).Move(p.X, p.Y));
				}
				return plines;
			}

			List<Pline> miks = GetPlines(org);

			Pline[] border = gripPlane.ConvexParts;
			var nfp = NFPComputer.Compute(border, miks);
			var list = nfp.ToList();
			if (list.Count != 0)
				list.Remove(list.MaxBy(a => a.Bound.Area));
			Point2 best = Point2.Zero;
			// The origin is kept when it already lies inside a remaining polygon; otherwise the
			// closest point on any of them is taken.
			if (list.Count != 0 && !list.Any(a => a.QContains(best)))
				best = list.Select(a => a.GetClosestPoint(Point2.Zero)).MinBy(a => Point2.Zero.DistTo(a));

			if (dumpDwg)
			{
				var b = new DwgBuilder();
				b.Add(border, Color32.Gray(144));
				b.Add(Pline.MakeCircle(best, 5), Color32.DarkGreen, ELType.PolyLine);
				b.Add(list, Color32.Black);
				b.Add(GetPlines((Point3)best), Color32.Blue);
				b.Edit();
			}

			if (list.Count == 0)
				return null;

			var hc = Geo.P3(best.X.Round(1), best.Y.Round(1), oldCS.Org.Z);
			CoordSystem newCS = oldCS.WithOrg(hc);
			return Matrix3.To(ref newCS);
		}
		public Matrix3 PlaceUsingNFP(BCellTech cell, IGripSource source, int safety, bool dumpDwg = false)
		{
			// A locked grip transform is never moved; null tells the caller nothing changed.
			if (cell.Computer.GripXfmLocked)
				return null;
			return PlaceUsingNFP(source.GripperPlane, source.GripperHoldXfm, safety, cell.Pickup.GripConfig as BCupGripConfig, dumpDwg);
		}
		[PostLoad]
		private void PostLoad()
		{
			if (Radius.IsZero())
			{
				// Stays zero if there are no cup types or the first is unknown.
				Radius = BSuctionCup.Get(CupType.FirstOrDefault())?.Radius ?? 0;
            }
        }

		/// <summary>
		/// Writes the same entries LoadFXBGrip reads: Data, Mesh, and PDF and ZIP only when those
		/// files open.
		/// </summary>
		public void SaveAs(string file)
		{
			using (var fs = new FileStream(file, FileMode.Create))
			{
				using (var za = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create, false))
				{
					za.AddObject("Data", this);

					using (var mesh = BA.OpenRead("bgrip:Models/" + Name + ".mesh"))
                    {
						var bytes = mesh.ReadAllBytes();
                        za.AddEntry("Mesh", bytes);
						using (var pdf = BA.OpenRead("bgrip:BuildPlan/" + Name + ".pdf"))
                        {
                            if (pdf != null)
                                za.AddEntry("PDF", pdf.ReadAllBytes());

							using (var zip = BA.OpenRead("bgrip:BuildPlan/" + Name + ".zip"))
							{
								if (zip != null)
									za.AddEntry("ZIP", zip.ReadAllBytes());
							}
						}
					}
				}
			}
		}
		public void SaveBuildPlan(string file)
		{
			using (var src = BA.OpenRead("bgrip:BuildPlan/" + Name + ".pdf"))
            {
                using (var dst = BA.OpenWrite(file))
                {
                    src.CopyTo(dst);
                    // Reports the saved file through message 1097.
                    FX.Out(EOut.Info, 1097, file);
                }
            }
		}
		public string GetZipPackage()
		{
			// Null when no ZIP exists; otherwise the store path, not a file system path.
			if (!HasZipPackage) return null;
            return _zipPackage;
        }
		public void TurnLeakyCupsOff(BendOp op, IGripSource src)
		{
            // Only grouped grippers are changed.
            if (!HasCupGroups)
				return;
            // Leak flags are computed as if every cup not in state 2 were active.
            var leaky = GetLeakyCups(op, src, false, true).isLeaky;
            var cfg = src.GripConfig as BCupGripConfig;
            if (cfg == null)
                return;

            int[] newState = new int[leaky.Length];
            for (int ii = 0; ii < leaky.Length; ii++)
            {
                if (cfg.CupState[ii] == 2)
                    newState[ii] = 2;           //off always off
				else
					newState[ii] = leaky[ii] ? 0 : 1;
            }
            // Example: groups {1,1,2,2}, state {1,1,1,2}, only cup 0 leaky gives {0,1,1,2}; the
            // group pass then turns cup 1 off for cup 0 and cup 2 off for state-2 cup 3, giving
            // {0,0,0,2}.
            TurnGroupsWithLeakyCupsOff(newState);

           // A new config is assigned only when some state changed.
           if(!cfg.CupState.EQ(newState))
				src.GripConfig = cfg.WithCupState(newState);
        }

		/// <summary>
		/// Edits state in place: every cup not in state 1 switches all cups of its group to 0,
		/// except those in state 2.
		/// </summary>
		internal void TurnGroupsWithLeakyCupsOff(int[] state)
		{
            if (!HasCupGroups)
                return;
            for (int ii = 0; ii < state.Length; ii++)
            {
                if (state[ii] != 1)
                {
                    for (int jj = 0; jj < CupGroup.Length; jj++)
                        if (CupGroup[jj] == CupGroup[ii] && state[jj] != 2)
                            state[jj] = 0;
                }
            }
        }

		/// <summary>
		/// Last config whose colours were applied, shared by all grippers and trees.
		/// </summary>
		private static BCupGripConfig sConfig = null;
		/// <summary>
		/// Rebuilds every CUP: mechanism in the tree from the config, one per entry, each attached
		/// to the first mechanism with its Cup{n} socket, or to root. Resetting sConfig forces the
		/// colours to be reapplied.
		/// </summary>
		public static void UpdateCups(CellComponent comp, Mechanism root, BGripConfig gconfig, int selCup = -1)
		{
            if (!(gconfig is BCupGripConfig config))
                return;

            var toGo = root.EnumTree.Where(a => a.Name.StartsWith("CUP:")).ToList();
            foreach (var kid in toGo)
                kid.Parent.RemoveChild(kid);

			List<Mechanism> newcups = new List<Mechanism>();
			for (int ii = 0; ii < config.CupState.Length; ii++)
			{
				Mechanism cm = BSuctionCup.Get(config.CupType[ii]).ProtoMech.Clone(root);
				cm.Name = "CUP:" + config.CupType[ii];
                cm.ConnectTo = $"Cup{ii + 1}";
				cm.SelectionProxy = new BSuctionCupProxy(comp, ii);
				cm.IsSelected = ii == selCup;
				newcups.Add(cm);
            }
            foreach (var nc in newcups)
			{
				// Sockets may sit on a child mechanism, so the whole tree is searched.
				var parent = root.EnumTree.FirstOrDefault(a => a.Sockets != null && a.Sockets.ContainsKey(nc.ConnectTo)) ?? root;
				parent.AddChild(nc);
				if (parent != root)
					parent.PFire(EProp.Name);	//refresh tree
            }
			root.PFire(EProp.Name);


            sConfig = null;
            UpdateCupColors(root, gconfig);
			comp?.PFire(EProp.MechTransform);		//hack to refresh bed
        }
		public static void UpdateCupColors(Mechanism root, BGripConfig gconfig, bool force = false)
		{
			if (!(gconfig is BCupGripConfig config))
				return;

			// Skips work when the same config object was applied last, unless forced.
			if (sConfig == config && !force)
				return;
			sConfig = config;

			// Assumes CUP: mechanisms appear in the tree in config order.
			var cups = root.EnumTree.Where(a => a.Name.StartsWith("CUP:")).ToList();
			for (int ii = 0; ii < config.CupState.Length; ii++)
			{
				if (ii < cups.Count)
				{
					var cup = cups[ii];
					cup.Color = (config.CupState[ii] == 0) ? Color32.Yellow : BCellTech.ClrGripper;
					cup.IsVisible = config.CupState[ii] != 2;
				}
			}
		}

		private Matrix3 _wristToTip;
		public override Matrix3 WristToTip(BCComponent comp, IReadOnlyList<double> args)
		{
			// Height uses the pickup config's DZCup, not this gripper's. The cache is rebuilt when
			// that height changes, but not when Midpoint does.
			double z = ((BCupGripConfig)comp.Owner.Pickup.GripConfig).DZCup + ZCup;
			if (_wristToTip == null || !MiscExtensions1.EQ(_wristToTip.DZ, z))
			{
				Point2 p = Midpoint;
				_wristToTip = Matrix3.Translation(p.X, p.Y, z);
			}
			return _wristToTip;
		}

		static BCupGrip[] sAll = null;
		private static DateTime sTimestamp;
        public static BCupGrip[] All
        {
            get
            {
                // A changed timestamp on the models folder drops the cached catalog.
                if (BA.UpdateDirTS(FX.DataDir + "/BGrippers/Models", ref sTimestamp))
                    sAll = null;
                if (sAll == null)
                {
                    List<BCupGrip> list = new List<BCupGrip>();
                    // Standard grippers are loaded only when no GripSource folder is set.
                    if (GripSource == null)     //standard sources
                    {
                        list.AddRange(AuCurl.Load("bgrip:std.curl") as BCupGrip[]);
                        foreach (var cg in list)
                        {
                            cg.IsStandard = true;
                            ApplyPriority(cg);
                        }
                    }
                    var custom = AuCurl.Load("bgrip:custom.curl") as BCupGrip[];
                    if (custom != null)
                    {
                        foreach (var cg in custom)
                        {
                            cg.IsStandard = false;
                            ApplyPriority(cg);
                            // A custom gripper is skipped when a standard one has the same name,
                            // compared ignoring case.
                            if (!list.Any(a => a.Name.EqualsIC(cg.Name)))
                                list.Add(cg);
                        }
                    }

                    if (!BA.Testing)
                        AddMultiGrippers();

                    if (sMultiGrippers != null)
						list.AddRange(sMultiGrippers);

					sAll = list.ToArray();
                }
                return sAll;
            }
        }
		public static void Flush() { sAll = null; }


        private static readonly List<IStmLocator> _gripLocators = new List<IStmLocator>();
        private static string _gripSource = null;
        /// <summary>
        /// Changing the source clears the catalog and priorities and maps "bgrip:" to the new
        /// folder with locator priority 1; setting null removes the mapping.
        /// </summary>
        public static string GripSource
        {
            get { return _gripSource; }
            set
            {
                if (String.Equals(_gripSource, value))
                    return;

                _gripSource = value;
                sAll = null;
                BGripper.sPriority = null;

                BA.RemoveStmLocator(_gripLocators);
                _gripLocators.Clear();
                if (value != null)
                {
                    var l = new FileStmLocator("bgrip:", value) { Priority = 1 };
                    _gripLocators.Add(l);
                    BA.AddStmLocator(l);
                }
            }
        }

		/// <summary>
		/// Grippers with negative priority are hidden.
		/// </summary>
		public static BCupGrip[] Visible { get { return All.Where(a => a.Priority >= 0).ToArray(); } }
        public static void Add(IEnumerable<BCupGrip> set, bool saveCurl = true)
        {
            // Replaces entries by exact name, re-sorts by name and by default saves the custom
            // set.
            var dict = All.ToDictionary(a => a.Name);
            set.ForEach(a => dict[a.Name] = a);
            sAll = dict.Values.OrderBy(a => a.Name).ToArray();
            if (saveCurl)
                SaveAll();
        }

        static BCupGrip[] sMultiGrippers = null;
        public static void AddMultiGrippers()
        {
            sMultiGrippers = new BCupGrip[] { BGripperM.BM60, BGripperM.BM150, BGripperS.BM60, BGripperS.BM150 };
            foreach (var grip in sMultiGrippers)
                ApplyPriority(grip);
        }
		public static void RemoveMultiGrippers()
		{
            sMultiGrippers = null;
        }

        public static void DeleteUnused()
		{
            // Keeps enabled and standard grippers.
            sAll = All.Where(a => a.IsEnabled || a.IsStandard).ToArray();
            void Delete(string dir, string ext)
            {
                foreach (var fs in BA.EnumFiles("bgrip:" + dir, ext))
                {
                    // Deletes files whose upper-cased name matches no gripper left in the catalog.
                    string fn = Path.GetFileNameWithoutExtension(fs).ToUpper();
                    if (!All.Any(a => a.Name.ToUpper() == fn))
                        BA.DeleteFile(fs);
                }
            }

            foreach (var cg in sAll)
                if (!cg.IsEnabled)
                    cg.Priority = Math.Max(-Math.Abs(cg.Priority), -1);   //make disabled ineligible

            SaveAll();
            SavePriority();

			//dirs listing true names
			Delete("Models", ".mesh");
			Delete("BuildPlan", ".pdf");
            Delete("BuildPlan", ".zip");
        }
        public static BCupGrip Get(string name)
        {
            if (name.IsBlank())
                return null;

            // Lookup ignores case and retries with the name passed through CleanupName.
            var g = All.FirstOrDefault(a => a.Name.EqualsIC(name));
            if (g == null)
            {
                name = CleanupName(name);
                g = All.FirstOrDefault(a => a.Name.EqualsIC(name));
            }

            return g;
        }
        public static void SaveAll()
        {
            // Saves only non-standard grippers, and nothing in diagnostic mode.
            if (!FX.Diagnostic)
                AuCurl.Save(sAll.Where(a => !a.IsStandard).ToArray(), "bgrip:custom.curl");
        }
    }
}
