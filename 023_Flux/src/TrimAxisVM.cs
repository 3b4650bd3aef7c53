using System.Linq;
using System.Collections.Generic;

namespace Flux {
	/// <summary>
	/// Manages a visual rep of the TrimWrist while it is moving along its toolpath. While the
	/// wrist is stationary, its arbitrary CS used to trim is located at the end of the wrist
	/// and indicated using the LaserBeamVM, which sticks to the wrist. To keep the wrist point
	/// fixed in space while the orientation of the wrist changes, this VM controls the XY
	/// gantry position of the wrist and uses a WristXform instance to compute the offset of
	/// the wrist point from the initial wrist location.
	/// </summary>
	class TrimWristVM : VModel {
		public TrimWristVM(TrimTech tech) : base(tech.TrimSim) {
			// The wrist is not pickable in the view.
			NoPick = true;
			if (ShowPostureStickFigure) {
				Axes.NonNull().ForEach(a => a.Shading = EShading.Wire);
			}
			UpdateMech();
		}

		public override void Draw() {
			if(!GotFloatingWrist()) {
				return;
			}

			// draw string rep of wrist pose
			var posture = TrimSim.CurrentPosture;
			// Without a posture there is no text and no stick figure to draw.
			if(posture == null) return;
			var values = posture.ToJValues(TrimSim.Tech.TrimMachine.OffsetWristXform);
			// values[3] and values[4] are the two wrist joint values; the label sits 16 units
			// above the wrist position held in values[0..2].
			var text = $"{values[3],6:N1}, {values[4],5:N1}";
			Lux.Color = Color32.Black;
			Lux.DrawBillboardText(text, Geo.P3(values[0], values[1], values[2] + 16.0));

			if(ShowPostureStickFigure && TrimSim.CurrentPosture != null) {
				var jointOrigins = TrimSim.Tech.TrimMachine.OffsetWristXform.ComputeWristJointPositions(TrimSim.CurrentPosture.Position, TrimSim.CurrentPosture.Pose);
				var jA = jointOrigins.Item1;
				var jB = jointOrigins.Item2;
				var jC = jointOrigins.Item3;
				var jD = jointOrigins.Item4;

				Lux.Color = Color32.Green;
				Lux.Draw(EDraw.LineStrip, new Point3[2] { jA, jB });
				Lux.Color = Color32.Magenta;
				Lux.Draw(EDraw.LineStrip, new Point3[2] { jB, jC });
				Lux.Color = Color32.Yellow;
				Lux.Draw(EDraw.LineStrip, new Point3[2] { jC, jD });
			}
		}

		// Returns our single child
		public override VModel GetChildVM(int n) => n == 0 ? MechanismVM.Make(TrimSim.Tech.SimMechanism) : null;

		// Mood turns red when no nearest retract is found
		public override EMood Mood => TrimSim.CurrentPosture != null ? base.Mood : EMood.Error;

		// Redraw when the nearest retract is ready
		protected override void OnPropChanged(object ent, EProp prop) {
			switch(prop) {
				case EProp.TrimSim_NearestRetractInfoSet:
					// Axes are hidden while there is no posture, and the collision status is
					// updated before the mechanism is moved and redrawn.
					Axes.NonNull().ForEach(a => a.IsVisible = TrimSim.CurrentPosture != null);
					TrimSim.Tech.TrimCollider.UpdateMechCollisionStatus();
					UpdateMech();
					MoodChanged();
					Redraw();
					break;
				case EProp.TrimSim_Translucent:
					// Shading change propagates to all child VMs
					Axes.NonNull().ForEach(a => a.Shading = TrimSim.IsTranslucent ? EShading.Wire : EShading.Flat);
					break;
				default:
					base.OnPropChanged(ent, prop);
					break;
			}
		}

		private List<Mechanism> Axes => _axes ??= GetAxes();
		List<Mechanism> _axes = null;
		/// <summary>
		/// The order is fixed, and indexes 0 to 4 line up with the joint values from ToJValues;
		/// FindChild may return null for an axis the mechanism lacks.
		/// </summary>
		List<Mechanism> GetAxes() {
			var mech = TrimSim.Tech.SimMechanism;
			return new() {
				mech.FindChild("GantryX"),
				mech.FindChild("GantryY"),
				mech.FindChild("GantryZ"),
				mech.FindChild("WristA"),
				mech.FindChild("WristB"),
			};
		}

		/// <summary>
		/// A mechanism with no GantryZ counts as a floating wrist, which is positioned through its
		/// root transform instead.
		/// </summary>
		private bool GotFloatingWrist() => Axes[2]==null;

		private void UpdateMech() {
			// move the mechanism along its toolpath
			if(TrimSim.CurrentPosture == null) return;
			var values = TrimSim.CurrentPosture.ToJValues(TrimSim.Tech.TrimMachine.OffsetWristXform);

			// set the root position (if the wrist is floating)
			if(GotFloatingWrist()) {
				TrimSim.Tech.SimMechanism.RootXfm =
					Matrix3.Translation(values[0], values[1], values[2]);
				var m = TrimSim.Tech.SimMechanism;
				double v = m.JValue;
				// Setting the value off and back again forces the mechanism to pick up the new
				// root transform while leaving the joint value where it was.
				m.JValue = v + 1e-3; // small wiggle
				m.JValue = v;
			}

			// set the axis values
			for(int i = GotFloatingWrist() ? 3 : 0; i < 5; i++) {
				Axes[i].JValue = values[i];
			}
		}

		private TrimSim TrimSim => (TrimSim)Obj;
		static readonly bool ShowPostureStickFigure = false;
	}
	/// <summary>
	/// The TrimFixtureVM shows the fixture while it is visible, drawing each plate
	/// as an extrusion with its text label, then the base and the mount bound.
	/// Plates along X are drawn in dark cyan, the others in dark green.
	/// </summary>
	class TrimFixtureVM : VModel {
		private static readonly bool DbgShowMountBound = true;

		/// <summary>
		/// Built with no model object, so the tech is kept directly.
		/// </summary>
		public TrimFixtureVM(TrimTech tech) : base(null) => Tech = tech;

		// Mood: Selected when selected, else No
		public bool IsSelected {
			get => _isSelected;
			set {
				if(_isSelected == value) return;
				_isSelected = value;
				MoodChanged();
			}
		}
		bool _isSelected = false;

		public override EMood Mood => IsSelected ? EMood.Selected : EMood.No;

		public TrimTech Tech { get; private set; }

		// OVS-R3.125BR bug fix: don't draw when no fixture or invisible!
		public override void Draw() {
			if(!Tech.HasFixture || !Tech.ShowFixture) return;
			var fixtureVM = Tech.Fixture;
			// The rib is centred on its plate plane by offsetting it half its thickness before the
			// rotations are applied.
			var ribThick = (float)Tech.Owner.Settings.Trim.RibThickness;
			foreach(var plateVM in fixtureVM.Plates) {
				Lux.Color = plateVM.AlongX ? Color32.DarkCyan : Color32.DarkGreen;
				var extrusionVector = Matrix3.Translation(0, 0, -ribThick / 2);
				extrusionVector *= Matrix3.Rotation(EAxis.X, Geo.HALFPI);
				// A quarter turn about X stands the extrusion up; plates along X get an extra
				// quarter turn about Z and are offset in X by Ordinate, the others in Y.
				if(plateVM.AlongX) extrusionVector *= Matrix3.Rotation(EAxis.Z, Geo.HALFPI);
				extrusionVector *= Matrix3.Translation(plateVM.AlongX ? plateVM.Ordinate : 0, plateVM.AlongX ? 0 : plateVM.Ordinate, 0);
				var ribPlateExtrusionMesh = Mesh3.MakeExtrusion(plateVM.Contours.ToArray(), ribThick, true, true, extrusionVector);
				// Reports an empty extrusion only in developer mode; drawing still goes ahead.
				if(BA.DeveloperMC && !ribPlateExtrusionMesh.GetTriangles().Any()) {
					FX.Out(EOut.Chatter, "Fixture plate extrusion failed");
				}
				using(new LuxShading(EShading.Flat)) {
					Lux.DrawMesh(ribPlateExtrusionMesh);
				}

				Lux.Color = Color32.Black;
				var ribPlateTextPlines = plateVM.GetRibPlateTextPlines(fixtureVM.MountBound, fixtureVM.MountOffset);
				List<Point3> label = new();
				foreach(var pline in ribPlateTextPlines) {
					label.Clear();
					// Label points are lifted to z = ribThick and then pass through the plate's
					// own transform, so the text lies on the rib face.
					label.AddRange(pline.Discretize(1e-3).Select(a => Geo.P3(a.X, a.Y, ribThick)));
					extrusionVector.Transform(label);
					Lux.Draw(EDraw.LineStrip, label);
				}
			}
			// draw the base.
			Lux.Color = Color32.White;
			// The base lies directly below the mount: its top sits at MountBound.ZMin minus
			// MountOffset.
			var baseExtrusionVector = Matrix3.Translation(0, 0, fixtureVM.MountBound.ZMin - fixtureVM.MountOffset - Tech.Owner.Settings.Trim.BaseThickness);
			var baseExtrusionMesh = Mesh3.MakeExtrusion(fixtureVM.BasePlines.ToArray(), Tech.Owner.Settings.Trim.BaseThickness, true, true, baseExtrusionVector);
			using(new LuxShading(EShading.Flat)) {
				Lux.DrawMesh(baseExtrusionMesh);
			}
			if(DbgShowMountBound) {
				Lux.Color = Color32.DarkGreen;
				TrimUtil.DrawBoundBox(fixtureVM.MountBound);
			}
		}

		// When the fixture VM becomes visible, we want to watch the core item for
		//  changes that affect its composition
		protected override void OnHide() => Tech.PUnwatch(OnTechModified);

		protected override void OnShow() => Tech.PWatch(OnTechModified);

		private void OnTechModified(object o, EProp prop) {
			switch(prop) {
				case EProp.TrimTech_JobBlank:
				case EProp.TrimTech_Fixture:
					Redraw();
					break;
			}
		}
	}
	/// <summary>
	/// The LaserBeamVM draws the laser beam mesh and transforms to the end of the Wrist
	/// with an appropriate wrist offset.
	/// </summary>
	sealed class LaserBeamVM : VModel {
		public LaserBeamVM(TrimTech tech) : base(tech.TrimSim) { }

		TrimSim TrimSim => (TrimSim)Obj;

		public override void Draw() {
			if(TrimSim.CurrentPosture == null) return;
			Lux.Color = Color32.Orange;
			using(new LuxShading(EShading.Flat)) {
				Lux.DrawMesh(BeamMesh);
			}
		}

		Mesh3 BeamMesh => _beamMesh ??= TrimUtil.CreateBeamMesh(0.05, 1);
		Mesh3 _beamMesh = null;

		public override Matrix3 GetXFM() {
			var posture = TrimSim.CurrentPosture;
			// A null transform is returned while there is no posture; Draw also skips in that
			// case.
			if(posture == null) return null;
			var stance = new Stance(posture.Position, posture.ReconstructAttitude(TrimSim.Tech.TrimMachine.OffsetWristXform));
			return TrimUtil.CreateArbitraryMatrix(stance.Position, stance.Attitude);
		}

		// Mood depends on whether there is a sim position to draw
		public override EMood Mood => TrimSim.CurrentPosture != null? base.Mood : EMood.Error;

		// Redraw when the sim posture is modified
		protected override void OnPropChanged(object ent, EProp prop) {
			switch(prop) {
				case EProp.TrimSim_NearestRetractInfoSet:
					// The mesh does not change, so a new posture only needs the mood and the
					// transform refreshed.
					MoodChanged();
					XfmChanged();
					break;
				default:
					base.OnPropChanged(ent, prop);
					break;
			}
		}
	}
}
