namespace Flux {
	/// <summary>
	/// The TrimNCOriginVM shows the NcOrigin and the job bound (if there is no fixture)
	/// </summary>
	class TrimNcOriginVM : VModel {
		public TrimNcOriginVM(NcOriginPresenter ncOrg) : base(ncOrg) { }

		NcOriginPresenter NcOrg => (NcOriginPresenter)Obj;
		TrimTech Tech => NcOrg.Tech;

		public override void Draw() {
			var jobBound = Tech.ComputeJobBound();

			// show the job bound only if there is no fixture
			if(Tech.Fixture == null) {
				// An inset of zero draws the rectangle exactly on the XY extent of the job bound,
				// at its ZMin.
				const double frameInset = 0;
				var frameMin = Geo.P3(jobBound.XMin - frameInset, jobBound.YMin - frameInset, jobBound.ZMin);
				var frameMax = Geo.P3(jobBound.XMax + frameInset, jobBound.YMax + frameInset, jobBound.ZMin);
				Lux.Color = Color32.Gray(0x80);
				TrimUtil.DrawRect(frameMin, frameMax);
			}

			Lux.Color = Color32.Magenta;
			TrimUtil.DrawNcOrigin(Tech.NcOrigin);
		}
	}
	/// <summary>
	/// The TrimContourEntryVM draws a wireframe octahedron marker at the
	/// contour entry position.
	/// </summary>
	class TrimContourEntryVM : VModel {
		public TrimContourEntryVM(ContourEntryPresenter contourEntry) : base(contourEntry) { }

		private ContourEntryPresenter ContourEntry => (ContourEntryPresenter)Obj;

		private TrimTech Tech => ContourEntry.Tech;

		// Draws the marker mesh in wire shading
		public override void Draw() { 
			Lux.Color = Color32.Magenta;
			using(new LuxShading(EShading.Wire)) {
				Lux.DrawMesh(ContourEntryMarkerMesh);
			}
		}

		public override Matrix3 GetXFM() => TrimUtil.CreateArbitraryMatrix(ContourEntry.MarkerPosition, Vector3.ZAxis);

		protected override void OnPropChanged(object ent, EProp prop) {
			switch(prop) {
				case EProp.Modified:
						// A modification can only move the marker, so only the transform is
						// invalidated.
						XfmChanged();
					break;
				default:
					base.OnPropChanged(ent, prop);
					break;
			}
		}

		Mesh3 ContourEntryMarkerMesh => _contourEntryMarkerMesh ??= TrimUtil.CreateOctahedronMesh(Point3.Zero);
		Mesh3 _contourEntryMarkerMesh = null;
	}
	/// <summary>
	/// Encapsulates a visual representation of the jack/wrist proximity collider in a viable
	/// posture (CurrentPosture).
	/// </summary>
	class SwivelProximityVM : VModel {
		public SwivelProximityVM(TrimTech tech) : base(null) { 
			Tech = tech;
		}

		public TrimTech Tech { get; private set; }

		// Draws the swivel link proximity meshes in a wire fence with a constant fence height
		public override void Draw() {
			Lux.Color = Color32.White;
			using(new LuxShading(EShading.Wire)) {
				Tech.TrimMachine.SwivelProximityMeshes.ForEach(a => Lux.DrawMesh(a));
			}
		}

		// The bubble object is displayed at the current posture
		public override Matrix3 GetXFM() {
			var posture = Tech.TrimSim.CurrentPosture;
			// Falls back to identity while there is no posture; Mood reports an Error in that
			// case.
			if(posture == null) return Matrix3.Identity;
			return posture.ComputeSwivelLinkXfm(Tech.TrimMachine.OffsetWristXform);
		}

		public override EMood Mood {
			get {
				if(Tech.TrimSim.CurrentPosture==null) return EMood.Error;
				// An error for a missing posture takes priority over a proximity warning.
				return HasProximityCollision ? EMood.Warning : base.Mood;
			}
		}

		protected override void OnShow() => Tech.TrimSim.PWatch(OnTechChanged);

		protected override void OnHide() => Tech.TrimSim.PUnwatch(OnTechChanged);

		private void OnTechChanged(object sender, EProp prop) {
			switch(prop) {
				case EProp.TrimSim_NearestRetractInfoSet:
					CheckProximity();
					MoodChanged();
					XfmChanged();
					break;
			}
		}

		bool HasProximityCollision {
			get => _hasCollision;
			set {
				if(_hasCollision == value) return;
				_hasCollision = value;
				MoodChanged();
			}
		}

		private void CheckProximity() {
			var posture = Tech.TrimSim.CurrentPosture;
			// When there is no posture the previous collision flag is kept as it was.
			if(posture == null) return;
			HasProximityCollision = Tech.PostureProximityProbe.IsObstructed(posture);
		}

		bool _hasCollision = false;
	}
	/// <summary>
	/// Encapsulates a visual representation of the ProximityMesh funnel collider at the current posture.
	/// 
	/// The colour is kept white, and the EShading is kept wire,
	/// 
	/// GetXFM() returns the matrix transformation needed to display the Stance's ProxyFunnel mesh.
	/// 
	/// We watch TrimSim and TrimTech. When the CurrentPosture changes, we recompute
	/// a bool member variable, HasProximityCollision, indicate that the Mood has changed
	/// (so the object is flagged if there is a current proximity problem) and that the
	/// transform has changed using XfmChanged. When the probe or the swing proximity tilt
	/// changes, the cached mesh is reset.
	/// </summary>
	class StanceProximityVM : VModel {
		Mesh3 _proximityMesh = null;
		bool _hasCollision = false;

		public StanceProximityVM(TrimTech tech) : base(null) {
			Tech = tech;
		}

		public TrimTech Tech { get; private set; }

		public override void Draw() {
			Lux.Color = Color32.White;
			using(new LuxShading(EShading.Wire)) {
				Lux.DrawMesh(mProximityMesh);
			}
		}

		public override Matrix3 GetXFM() {
			var posture = Tech.TrimSim.CurrentPosture;
      // Identity is returned while there is no posture, which leaves the funnel at the world
      // origin.
      if(posture == null) return Matrix3.Identity;
      return posture.ReconstuctStance(Tech.TrimMachine.OffsetWristXform).ComputeStanceXfm();
		}

		public override EMood Mood {
			get {
				if(Tech.TrimSim.CurrentPosture==null) return EMood.Error;
				return HasProximityCollision ? EMood.Warning : base.Mood;
			}
		}

		// Detect changes to the CurrentPosture using OnPChanged
		protected override void OnShow() {
			Tech.TrimSim.PWatch(OnPChanged);
			Tech.PWatch(OnPChanged);
		}

		// Don't need to watch anymore when not shown
		protected override void OnHide() {
			Tech.TrimSim.PUnwatch(OnPChanged);
			Tech.PUnwatch(OnPChanged);
		}

		/// <summary>
		/// Added to fix a bug where changes to various parameters in TrimOPtions or in
		/// OvalStrokeOptions was not immediately reflected
		/// </summary>
		Mesh3 mProximityMesh => _proximityMesh ??= SorMeshBuilder.CreateFunnelProximityMesh(Tech, Tech.SwingProximityTilt);

		/* Four cases:
		 1) CurrentPosture changed (posture present, obstructed)
		 2) CurrentPosture changed (posture absent, unobstructed)
		 3) ProximityProbe changed (reset cached mesh)
		 4) SwingProximityTilt changed (reset cached mesh)
		 */
		private void OnPChanged(object sender, EProp prop) {
			switch(prop) {
				case EProp.TrimSim_NearestRetractInfoSet:
					CheckProximity();
					MoodChanged();
					XfmChanged();
					break;
				case EProp.TrimTech_ProbeChanged:
				case EProp.TrimTech_SwingProximityTilt:
					// Clearing the cache makes the next Draw rebuild the funnel from the current
					// probe and tilt.
					_proximityMesh = null; // recompute mesh after next redraw
          Redraw();
					break;
				default:
					// Since both the sim and the tech are watched here, any other property is
					// passed on to the base handler.
					base.OnPropChanged(sender, prop);
					break;
			}
		}

		bool HasProximityCollision {
			get => _hasCollision;
			set {
				if(_hasCollision == value) return;
				_hasCollision = value;
				MoodChanged();
			}
		}

		private void CheckProximity() {
			var posture = Tech.TrimSim.CurrentPosture;
			if(posture == null) return;
			var stance = posture.ReconstuctStance(Tech.TrimMachine.OffsetWristXform);
			// The probe is tested against the reconstructed stance and not the raw posture.
			HasProximityCollision = Tech.ProximityProbe.IsObstructed(stance);
		}
	}
}
