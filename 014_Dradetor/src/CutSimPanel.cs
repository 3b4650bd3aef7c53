/*
 * Shows a part or layout drawing on a WPF canvas and replays its stored machine code as an
 * animated punch or cut simulation. Refresh builds the drawing and a matching SimDrawing, binds
 * the simulation to the drawing's scene, and zooms so both the drawing and the simulated toolpath
 * fit. A DispatcherTimer then calls ISimulation.Next on each tick; each call adds one step
 * geometry and moves a position marker, and StopSim rewinds the simulation and puts the full trace
 * back. In buffer mode the scene is wrapped in a SceneBuffer, which queues additions per layer and
 * hands them to the real scene in batches when it redraws or renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dradetor.QDL;
using Dradetor.ICode;
using Dradetor;
using System.Windows.Input;
using Machine = Dradetor.Machine;
using VarId = Dradetor.ICode.ICInternals.VarId;
using System.Windows.Media.Animation;

namespace Dradetor
{
	class CutSimPanel : Canvas
	{
		private readonly Document mFlat;
		private readonly CutMachine mMac;
		private IDwgScene mScene;
		private FlatDrawing mDwg;
        /// <summary>
        /// The drawing and the simulation are both given this one transform, so zoom, pan and
        /// animation move them together. An identity matrix here means no zoom has been applied
        /// yet.
        /// </summary>
        private readonly MatrixTransform mXform = new MatrixTransform();
		internal ISimulation Sim;
		private DispatcherTimer mTimer;
		/// <summary>
		/// Tick interval in milliseconds; it is read only when a new timer is created.
		/// </summary>
		private static double Delay = 50;

		public CutSimPanel(Document flat, CutMachine mac)
		{
			ClipToBounds = true;
			mMac = mac;
			mFlat = flat;
			Loaded += (a, b) => Refresh();
			Unloaded += (a, b) => StopSim();
			// Auto-fit happens only while no zoom has been set yet, so later resizes keep the
			// user's current view.
			SizeChanged += (a, b) => { if (mXform.Matrix.IsIdentity) ZoomExtents(); };
			ShortcutRouter.Register(this);
		}
		public void Highlight(IEnumerable<Guid> tools)
		{
			Highlight(tools, true);
		}
		/// <summary>
		/// Only punch simulations support highlighting. The request is ignored unless the
		/// simulation is in its reset state, because highlighting replaces the trace layers that a
		/// running simulation is building.
		/// </summary>
		private void Highlight(IEnumerable<Guid> tools, bool iRedraw)
		{
			if (Sim is PunchDrawing sim)
			{
				if (sim.IsCompleted != null) return;
				sim.Highlight(tools, iRedraw);
			}
		}
		public bool IsLayout => mFlat is Layout;

		[Shortcut(Key.F5)]
		private void Refresh()
		{
			Refresh(false);
		}
		public void Refresh(bool buffermode)
		{
			// The old simulation is stopped and its highlight cleared before its drawing is thrown
			// away, so its timer can't fire against a removed scene.
			StopSim();
			Highlight(null, false);
			Children.Clear();
			if (IsLayout)
				mDwg = new LytDrawing((Layout)mFlat, mXform);
			else
			{
				Part part = (Part)mFlat;
				PartDrawing dwg = new PartDrawing(part, mMac, mXform);
				mDwg = dwg;
				// A part whose tooling failed is drawn in error-trace mode.
				if (part.GetToolingStatus(mMac) == St.failed)
					dwg.ErrorTraceMode = true;
			}
			mDwg.Width = ActualWidth;
			mDwg.Height = ActualHeight;
			Children.Add(mDwg);
			SimDrawing sim = SimDrawing.Create(mFlat, mMac, mXform);
			Sim = sim;
			Background = Brushes.Transparent;
			// Binding must wait until the drawing has a scene. In normal mode that happens on the
			// drawing's Loaded event.
			void BindSceneAndZoom() { sim.SetScene(mDwg.Scene); ZoomExtents(buffermode); }
			if (buffermode)
			{
				// Buffer mode loads the drawing right away, so binding and zoom happen now, before
				// the scene is wrapped.
				mDwg.Load();
				BindSceneAndZoom();
				// The wrapper takes the drawing's scene, and the simulation is bound again so its
				// trace and later steps go through the buffer.
				Scene = new SceneBuffer(Scene);
				sim.SetScene(Scene);
			}
			else mDwg.Loaded += (a, b) => BindSceneAndZoom();
		}
		internal IDwgScene Scene
		{
			// The drawing's scene is cached on first read. Only buffer mode replaces it, with a
			// SceneBuffer.
			get => mScene ?? (mScene = mDwg?.Scene);
			private set => mScene = value;
		}
		[Shortcut(Key.Space)]
		private void PlayPause()
		{
			// When a timer exists, Space pauses or resumes it. Once the run has completed, Space
			// stops and rewinds instead. Without a timer, any highlight is cleared and playback
			// starts.
			if (mTimer != null)
			{
				if (Sim.IsCompleted == true)
					StopSim();
				else
					mTimer.IsEnabled = !mTimer.IsEnabled;
			}
			else
			{
				Highlight(null, false);
                PlaySim();
			}
		}
		private void PlaySim()
		{
			// Only one timer may run at a time.
			if (mTimer != null) return;
			mTimer = new DispatcherTimer(DispatcherPriority.Normal);
			mTimer.Tick += OnSimTimer;
			mTimer.Interval = TimeSpan.FromMilliseconds(Delay);
			mTimer.Start();
		}
		private void OnSimTimer(object sender, EventArgs e)
		{
			// Next returns false at completion. The timer is stopped but kept, so the next Space
			// press sees IsCompleted true and rewinds through StopSim.
			if (Sim.Next())
				Scene.Redraw();
			else
			{
				mTimer.Stop();
				Scene.Redraw();
			}
		}
		private void StopSim()
		{
			mTimer?.Stop();
			mTimer = null;
			// StopSim also runs on Unloaded. IsLoaded is false then, so no reset or redraw touches
			// the scene.
			if (Sim != null && IsLoaded)
			{
				Sim.Reset();
				Scene.Redraw();
			}
		}


		[Shortcut(EModifiers.Ctrl, Key.E)]
		private void ZoomExtents()
		{
			// Used by the shortcut and SizeChanged: skip when there is no drawing, no width yet,
			// or the drawing is not OK.
			if (mDwg == null || ActualWidth == 0 || !mDwg.IsOK)
				return;
			ZoomExtents(false);
		}
		private void ZoomExtents(bool buffermode)
		{
			// Margin is 50 unless ten times the margin reaches the smaller side. Example: a
			// 400×300 panel gives 500 ≥ 300, so m = 5 and dst = (5, 5, 390, 290). Buffer mode
			// always uses 2.
			double m = 50;
			if (2 * m * 5 >= Math.Min(ActualWidth, ActualHeight))
				m = 5;
            if (buffermode) m = 2;
            Rect dst = new Rect(m, m, ActualWidth - 2 * m, ActualHeight - 2 * m);
			if (dst.IsEmpty)
				return;
			// The simulation bounds are added so that toolpath outside the part outline stays in
			// view.
			Rect src = mDwg.Bounds;
			if (Sim is SimDrawing sim)
				src.Union(sim.Bounds);

			// The old matrix is kept so the change can be animated. The new matrix is set first,
			// so the animation ends on the value already stored.
			Matrix mat = mXform.Matrix, mat1 = DwgUtils.ComputeViewMatrix(src, dst);
			mXform.Matrix = mat1;
			if (!buffermode)
			{
				// The zoom/pan widget works only on the live panel; buffer mode just sets the
				// matrix.
				ZoomPanWidget.Attach(this, mXform, dst, false);
				// On the first zoom (identity), the view jumps straight to the new matrix. If the
				// matrix is unchanged, only a redraw is needed. Otherwise a 200 ms animation runs
				// from the old matrix to the new one.
				if (!mat.IsIdentity)
				{
					if (mat.Equals(mat1)) Scene.Redraw();
					else
					{
						var anim = new LinearMatrixAnimation(mat, mat1, new Duration(TimeSpan.FromMilliseconds(200)));
						mXform.BeginAnimation(MatrixTransform.MatrixProperty, anim);
					}
				}
			}
        }

		internal interface ISimulation
		{
			int TotalSteps { get; /* Expected number of calls to "Next" until completion */ }
            bool? IsCompleted { get; /* True when simulation has run to completion, False while running, null when reset */ }
			bool Next(int steps = 1 /* Go forward some number of steps; return FALSE once completed */);
			/// <summary>
			/// Returns to the state where IsCompleted is null.
			/// </summary>
			void Reset();
		}
		/// <summary>
		/// Holds the full trace geometry, a cursor made of item index and step index, and the
		/// current tool position mptAt. Next draws one step at a time, and Reset restores the
		/// complete trace.
		/// </summary>
		private abstract class SimDrawing : ISimulation
		{
			public	 IDwgScene Scene;
			/// <summary>
			/// Lyr holds the trace and the steps. SPLyr holds forming-tool geometry. SetScene and
			/// Highlight change Lyr for punch machines.
			/// </summary>
			protected ELayer Lyr = ELayer.Laser, SPLyr = ELayer.Special;
			protected ELayer StepLyr;
			private	 int mnFeedSize = 5;
			/// <summary>
			/// mnStep is -1 after Reset, which makes IsCompleted null. mnItem indexes the current
			/// item.
			/// </summary>
			protected int mnStep = -1, mnItem;
			protected Rect mBounds = Rect.Empty;
			protected Geometry mTrace, mLastStep;
            protected Geometry[] mHighlight;
			protected Geometry mFeedback, mSpecial;
            /// <summary>
            /// Create replaces this with the panel's shared transform before Init subscribes to its
            /// Changed event.
            /// </summary>
            protected Transform mXform = Transform.Identity;
			protected Point mptAt;
			protected CodeBlock mBlock;
			protected Document mFlat;
			protected CutMachine mMac;

            protected SimDrawing(Document flat, CutMachine mac)
			{
				mFlat = flat;
				mMac = mac;
				// The code block is loaded only when the file exists. Otherwise mBlock stays null
				// and the subclass Init builds no items.
				string sCode = GetCodeFile(flat, mac);
				if (sCode.IsFile())
					mBlock = CodeBlock.Load(sCode);
				mptAt = new Point();
			}
			private string GetCodeFile(Document flat, Machine mac)
			{
				var lay = flat as Layout;
				if (lay == null) return Local.GetICode((Part)flat, mac);
				else return Local.GetICode(lay);
			}
			public Geometry Trace => mTrace;
			protected virtual void Init()
			{
                AddTrace();
				mXform.Changed += XformChanged;
            }
			/// <summary>
			/// The marker is drawn at screen scale (see DrawAt), so it has to be rebuilt whenever
			/// the view transform changes.
			/// </summary>
			private void XformChanged(object sender, EventArgs e)
			{
				if (mFeedback != null) DrawAt(mptAt);
            }
			public Rect Bounds => mBounds;
			public virtual int ItemCount => 0;
			public virtual int StepCount => 0;
			public virtual int TotalSteps => 0;
			/// <summary>
			/// Example with two items, the first having three steps: the first Next rewinds, then
			/// moves mnStep from -1 to 0 and draws item 0, step 0. After steps 1 and 2, mnStep
			/// reaches 3, so mnItem becomes 1 and mnStep 0. When mnItem reaches 2, the run is
			/// complete. With no items, the first step already gives mnItem 1 ≥ 0, so the run is
			/// complete at once.
			/// </summary>
			public virtual bool? IsCompleted =>
				mnStep >= 0 ? (mnItem >= ItemCount) : (bool?)null;
			public virtual bool Next(int steps)
			{
				// On the first call after a reset, the full trace is wiped so the steps rebuild it
				// piece by piece.
				if (IsCompleted == null)
				{
					Reset();
					EraseTrace();
				}
				try
				{
					for (int i = 0; i < steps; ++i)
					{
						if (IsCompleted == true) return false;
						mnStep++;
						if (mnStep >= StepCount)
						{
							mnItem++; mnStep = 0;
							if (IsCompleted == true) return false;
						}
                        StepLyr = Lyr;
						Geometry step = NextStep();
						// A null step ends the run; the base NextStep always returns null.
						if (step is null) return false;
						if (!step.IsFrozen)
							step.Freeze();
						Scene.Add(step, StepLyr, step.Transform);
					}
				}
				finally { DrawAt(mptAt); }
				return true;
			}
			protected virtual Geometry NextStep() => null;
			/// <summary>
			/// Rewinds the cursor. If a highlight exists, its two geometries go back in place of
			/// the plain trace: [0] on the Highlight layer and [1] on Lyr.
			/// </summary>
			public virtual void Reset()
			{
				mnStep = -1;
				mnItem = 0;
                if (Scene != null)
				{
                    EraseTrace();
					if (mHighlight != null)
					{
						Scene.Remove(ELayer.Highlight);
						Scene.Add(mHighlight[0], ELayer.Highlight);
						Scene.Add(mHighlight[1], Lyr);
					}
					else AddTrace();
                }
				EraseFeedback();
			}
			public void DrawFeedback() => DrawAt(mptAt);
			public void EraseFeedback() => Scene.Remove(ELayer.Feedback);
			/// <summary>
			/// The point is mapped into view coordinates before drawing, so the marker keeps the
			/// same screen size at any zoom. Laser machines get a circle at 1.5 × mnFeedSize;
			/// others get a square of 2 × mnFeedSize on each side. Both also get two symbols.
			/// </summary>
			protected void DrawAt(Point ptAt)
			{
				Scene?.Remove(ELayer.Feedback);
				ptAt = mXform.Transform(ptAt);
				var is1 = new StreamGeometry();
				mFeedback = is1;
				using (StreamGeometryContext sgc = is1.Open())
				{
					if (EntityUtils.IsLaser(mMac))
						Dwg.DrawCircle(sgc, ptAt, 1.5 * mnFeedSize, true, false);
					else
						Dwg.DrawRectangle(sgc, ptAt, 2 * mnFeedSize, 2 * mnFeedSize, 0, true, false);
					Dwg.DrawSymbol(sgc, ptAt, 0, mnFeedSize, true);
					Dwg.DrawSymbol(sgc, ptAt, 0, mnFeedSize, false);
				}
				is1.Freeze();
				if (Scene != null)
					Scene.Add(mFeedback, ELayer.Feedback);
			}
			private void AddTrace()
			{
				if (Scene == null) return;
				if (mTrace != null)
					Scene.Add(mTrace, Lyr);
				if (mSpecial != null)
					Scene.Add(mSpecial, SPLyr);
			}
			private void EraseTrace()
			{
                if (Scene == null) return;
                Scene.Remove(Lyr);
                Scene.Remove(SPLyr);
			}
			/// <summary>
			/// Punch machines get a PunchDrawing; all others get a LaserDrawing. The transform is
			/// set before Init because Init hooks its Changed event.
			/// </summary>
			public static SimDrawing Create(Document flat, CutMachine mac, Transform xform)
			{
				var draw = EntityUtils.IsPunch(mac)
					? (SimDrawing)new PunchDrawing(flat, mac)
					: new LaserDrawing(flat, mac);
				draw.mXform = xform;
                draw.Init();
				return draw;
			}
			internal void SetScene(IDwgScene scene)
			{
				Scene = scene;
                // Punch traces live on the Tool layer. The layer is set before AddTrace so the
                // trace lands there.
                if (EntityUtils.IsPunch(mMac))
                    Lyr = ELayer.Tool;
                AddTrace();
			}
		}
		/// <summary>
		/// Simulates punching: each item is one punch record with the mapping transform that was
		/// active when it was read. A record's Tool value indexes mTools, which is filled from
		/// TOOLX records in code order.
		/// </summary>
		private class PunchDrawing : SimDrawing
		{
			private readonly List<Guid> mTools = new List<Guid>();
			private readonly List<Tuple<Punch, Transform>> mItems = new List<Tuple<Punch, Transform>>();

			public PunchDrawing(Document flat, CutMachine mac) : base(flat, mac)
			{
			}
			/// <summary>
			/// Reads the code records in one pass. SETVAR Dx/Dy offsets are added to later mapping
			/// translations. In a layout, BEGINSUB sends the punches that follow into a list kept
			/// per sub ID. An array call copies that list into mItems once per grid cell, then sets
			/// items to null, so the next record sends punches to mItems again.
			/// </summary>
			protected override void Init()
			{
				if (mBlock == null) return;
				int dx = 0, dy = 0, nMap = 0;
				MatrixTransform mapxf = null;
				var items = mItems;
				var tmpitems = new Dictionary<int, List<Tuple<Punch, Transform>>>();
				foreach (var rec in mBlock)
				{
					if (items == null) items = mItems;
					switch (rec.Code)
					{
						case ICRec.ECode.SETVAR:
							if (rec is PDLVar<VarId, short> shortvar)
							{
								if (shortvar.Var == VarId.Dx)
									dx = shortvar.Value;
								else if (shortvar.Var == VarId.Dy)
									dy = shortvar.Value;
							}
							break;
						case ICRec.ECode.TOOLX:
							{
								var toolrec = (CodeVar<Guid>)rec;
								mTools.Add(toolrec.Value);
							}
							break;
						case ICRec.ECode.BEGINSUB:
							//NOTE: Sub isn't necessarily within a mapping; it could be a second sub isolated in the flat
							if (mFlat is Layout)
							{
								var bsub = (BeginSub)rec;
								tmpitems[bsub.ID] = items = new List<Tuple<Punch, Transform>>();
							}
							break;
						case ICRec.ECode.ARRAYCALL:
						case ICRec.ECode.ARRAYCALLROT:
							if (mFlat is Layout) //Call should only be found within a mapping, but be safe
							{
								var acall = (ArrayCallSub)rec;
								var m = Matrix.Identity;
								if (acall.Code == ICRec.ECode.ARRAYCALLROT)
									m.Rotate(((ArrayCallSubRot)acall).RotAngle.R2D());
								m.Translate(acall.PtOrg.X, acall.PtOrg.Y);
								var xform = new MatrixTransform(m);
								// Only a sub whose BEGINSUB came earlier in the code can be
								// expanded.
								if (tmpitems.TryGetValue(acall.ID, out List<Tuple<Punch, Transform>> bsubpunches))
								{
									for (int r = 0; r < acall.Rows; ++r)
										for (int c = 0; c < acall.Cols; ++c)
										{
											// Cell (0,0) uses the base transform. Every other cell
											// adds (c·DC, r·DR) after the rotation and origin
											// shift, so the offsets run along world axes. Example:
											// DC 100 and DR 50 put cell r = 1, c = 2 at an extra
											// (200, 50).
											if (r > 0 || c > 0)
											{
												var m1 = m;
												double xInc = c * acall.DC, yInc = r * acall.DR;
												if (!xInc.IsZero() || !yInc.IsZero())
													m1.Translate(xInc, yInc);
												xform = new MatrixTransform(m1);
											}
											foreach (var mappair in bsubpunches)
												mItems.Add(new Tuple<Punch, Transform>(mappair.Item1, xform));
										}
									items = null;
								}
							}
							break;
						case ICRec.ECode.MAPTRF:
							if (mFlat is Layout) //Mapping should only occur in a layout, but just in case...
							{
								var map = (Mapping)rec;
								nMap++;
								var m = Matrix.Identity;
								//Note: MS has Y axis downward, performed transforms are reversed
								if (!map.Rotate.IsZero())
									m.Rotate(map.Rotate.R2D());
								m.Translate(map.Translate.X + dx, map.Translate.Y + dy);
								mapxf = new MatrixTransform(m);
							}
							break;
						case ICRec.ECode.ENDTRF:
							if (mFlat is Layout)
							{
								//Mapping transform does not support embedded mapping here
								nMap--;
								// Nested mappings are counted, but only the last transform is
								// kept. It is dropped once the count returns to zero.
								if (nMap <= 0)
								{
									nMap = 0;
									mapxf = null;
								}
							}
							break;
						case ICRec.ECode.PONCH:
						case ICRec.ECode.PUNCH:
						case ICRec.ECode.ROLL:
						case ICRec.ECode.DIE:
						case ICRec.ECode.NIBBLE:
							items.Add(new Tuple<Punch, Transform>(rec as Punch, mapxf));
							break;
					}
				}

				// Builds the full trace. Punches with forming tools go into specialPath; all
				// others go into notchPath. Punches whose tool can't be found are skipped.
				var notchPath = new StreamGeometry {FillRule = FillRule.Nonzero};
				var specialPath = new StreamGeometry {FillRule = FillRule.Nonzero};
				var pt = new Point();
				using (var sn = specialPath.Open())
				using (var sg = notchPath.Open())
				{
					foreach (var pair in mItems)
					{
						var tool = PTool.Get(mTools[pair.Item1.Tool]);
						if (tool is null) continue;
						if (tool.IsFormingTool)
							SimDwg.Draw(pair.Item1, sn, tool, ref pt, -1, pair.Item2);
						else
							SimDwg.Draw(pair.Item1, sg, tool, ref pt, -1, pair.Item2);
					}
				}
				// Bounds come from notchPath, plus specialPath only when that holds geometry.
				// mSpecial stays null otherwise, so AddTrace skips it.
				mBounds = notchPath.Bounds;
				notchPath.Freeze();
				mTrace = notchPath;
				if (!specialPath.IsEmpty())
				{
					specialPath.Freeze();
					mBounds.Union(specialPath.Bounds);
					mSpecial = specialPath;
				}
				base.Init();
			}
			public override int ItemCount => mItems.Count;
			/// <summary>
			/// Each punch record yields PunchCount steps. The value is 0 once the cursor passes the
			/// last item.
			/// </summary>
			public override int StepCount => mnItem < mItems.Count ? mItems[mnItem].Item1.PunchCount : 0;
			public override int TotalSteps => mItems.Sum(x => x.Item1.PunchCount);
			protected override Geometry NextStep()
			{
				var pair = mItems[mnItem];
                var punch = pair.Item1;
				// The first step starts at the punch point. On later steps, mptAt is still in
				// world coordinates from the previous step, so with a mapping it is first mapped
				// back through the inverse transform.
				if (mnStep == 0)
					mptAt = Geo.ToPt(punch.Pt);
				else if (pair.Item2 != null)
					mptAt = pair.Item2.Inverse.Transform(mptAt);
				var path = new StreamGeometry {FillRule = FillRule.Nonzero};
				path.Transform = null; 
                using (var sgc = path.Open())
				{
					PTool tool = PTool.Get(mTools[punch.Tool]);
					if (tool != null)
						SimDwg.Draw(punch, sgc, tool, ref mptAt, mnStep);
					// Forming-tool steps are drawn on the Special layer instead of Lyr.
					if (tool?.IsFormingTool == true) StepLyr = ELayer.Special;
				}
				// The step geometry carries the mapping transform, and mptAt is mapped forward so
				// the marker shows in world coordinates.
				if (pair.Item2 != null)
				{
					path.Transform = pair.Item2;
					mptAt = pair.Item2.Transform(mptAt);
				}
				return path;
			}
			/// <summary>
			/// Builds two geometries. Mode 0 holds punches of tools not in the set, and mode 1
			/// holds punches of tools in it. Each mode uses a list in step with mTools, where
			/// excluded tools are replaced by Guid.Empty so tool indices still match. While
			/// highlighting, Lyr becomes Alert; clearing the highlight restores Tool. Reset then
			/// places the geometries.
			/// </summary>
			public void Highlight(IEnumerable<Guid> tools, bool iRedraw =true)
			{
				if (tools == null)
					mHighlight = null;
				else
				{
					mHighlight = new Geometry[2];
					for (int mode = 0; mode < 2; ++mode)
					{
						var vs = mTools.Select(t => (mode == 1 ? tools.Contains(t) : !tools.Contains(t)) ? t : Guid.Empty).ToList();
						var hpath = new StreamGeometry { FillRule = FillRule.Nonzero };
						var dummy = new Point();
						using (var sgc = hpath.Open())
							foreach (var pair in mItems)
								SimDwg.Draw(pair.Item1, sgc, vs, ref dummy, -1, pair.Item2);
						hpath.Freeze();
						mHighlight[mode] = hpath;
					}
				}
				if (Scene != null)
				{
					Scene.Remove(ELayer.Highlight);
					Scene.Remove(Lyr);
					Lyr = tools == null ? ELayer.Tool : ELayer.Alert;
					if (iRedraw) { Reset(); Scene.Redraw(); }
				}
			}
		}
		/// <summary>
		/// Simulates cutting: each item is a contour built from one PIERCE and the CUTTO records
		/// that follow it up to CUTEND. Each step draws one segment.
		/// </summary>
		private class LaserDrawing : SimDrawing
		{
			private List<Tuple<Contour, Transform>> mContours;
			public LaserDrawing(Document flat, CutMachine mac) : base(flat, mac)
			{
			}
			protected override void Init()
			{
				// mContours is created before the null check, so ItemCount and TotalSteps work
				// even when there is no code.
				var list = mContours = new List<Tuple<Contour, Transform>>();
				if (mBlock == null) return;
				var dictmapcontours = new Dictionary<int, List<Tuple<Contour, Transform>>>();
                Contour contour = null;
				MatrixTransform mapxf = null;
				int nMap = 0, dx = 0, dy = 0;
				foreach (var rec in mBlock)
				{
					switch (rec.Code)
					{
						case ICRec.ECode.SETVAR:
							if (rec is PDLVar<VarId, short> shortvar)
							{
								if (shortvar.Var == VarId.Dx)
									dx = shortvar.Value;
								else if (shortvar.Var == VarId.Dy)
									dy = shortvar.Value;
							}
							break;
						case ICRec.ECode.BEGINSUB:
							//NOTE: Sub isn't necessarily within a mapping; it could be a second sub isolated in the flat
							if (mFlat is Layout)
							{
								var bsub = (BeginSub)rec;
								list = new List<Tuple<Contour, Transform>>(); //new contour list for next sub (mapping target)
								dictmapcontours[bsub.ID] = list;
								// Contours inside a sub are stored untransformed; the array call
								// applies their placement.
								mapxf = null; //no transform at this level
							}
							break;
						case ICRec.ECode.MAPTRF:
							if (mFlat is Layout) //Mapping should only occur in a layout, but just in case...
							{
								var map = (Mapping)rec;
								nMap++;
								var m = Matrix.Identity;
								//Note: MS has Y axis downward, performed transforms are reversed
								if (!map.Rotate.IsZero())
									m.Rotate(map.Rotate.R2D());
								m.Translate(map.Translate.X + dx, map.Translate.Y + dy);
								mapxf = new MatrixTransform(m);
							}
							break;
						case ICRec.ECode.ENDTRF:
							if (mFlat is Layout)
							{
								//Mapping transform does not support embedded mapping here
								nMap--;
								if (nMap <= 0)
								{
									nMap = 0;
									mapxf = null;
								}
							}
							break;
						case ICRec.ECode.ARRAYCALL:
						case ICRec.ECode.ARRAYCALLROT:
							if (mFlat is Layout) //Call should only be found within a mapping, but be safe
							{
								// Expanded contours always go into the flat's own list, and any
								// records after this point also land there.
								list = mContours; //add to current flat contours
								var acall = (ArrayCallSub)rec;
								var m = Matrix.Identity;
								if (acall.Code == ICRec.ECode.ARRAYCALLROT)
									m.Rotate(((ArrayCallSubRot)acall).RotAngle.R2D());
								m.Translate(acall.PtOrg.X, acall.PtOrg.Y);
								var xform = new MatrixTransform(m);
								List<Tuple<Contour, Transform>> bsubconts = null;
								if (dictmapcontours.TryGetValue(acall.ID, out bsubconts))
								{
									for (int r = 0; r < acall.Rows; ++r)
										for (int c = 0; c < acall.Cols; ++c)
										{
											if (r > 0 || c > 0)
											{
												var m1 = m;
												double xInc = c * acall.DC, yInc = r * acall.DR;
												if (!xInc.IsZero() || !yInc.IsZero())
													m1.Translate(xInc, yInc);
												xform = new MatrixTransform(m1);
											}
											foreach (var mappair in bsubconts)
												list.Add(new Tuple<Contour, Transform>(mappair.Item1, xform));
										}
								}
							}
							break;
						case ICRec.ECode.PIERCE:
							var pierce = (Pierce)rec;
							// A pierce while a contour is still open does not start a new contour.
							if (contour == null)
							{
								contour = new Contour(pierce.Pt, false);
								// The contour keeps the mapping transform that is active at its
								// pierce.
								list.Add(new Tuple<Contour, Transform>(contour, mapxf));
							}
							break;
						case ICRec.ECode.CUTTO:
							var cut = (CutTo)rec;
							if (cut.IsArc)
							{
								if (cut.FullCircle)
									contour.CircleTo(cut.Pt2, cut.Cen, cut.CCW, cut.SegLen);
								else
									contour.ArcTo(cut.Pt2, cut.Cen, cut.CCW, cut.SegLen);
							}
							else contour.LineTo(cut.Pt2, cut.SegLen);
							break;
						case ICRec.ECode.CUTEND:
							contour = null;
							break;
					}
				}

				var path = new StreamGeometry { FillRule = FillRule.Nonzero };
				using (var sgc = path.Open())
				foreach (var pair in mContours)
					SimDwg.Draw(pair.Item1, sgc, pair.Item2);
				mBounds = path.Bounds;
				path.Freeze();
				mTrace = path;
				base.Init();
			}
			public override int ItemCount => mContours.Count;
			/// <summary>
			/// Each contour yields one step per segment.
			/// </summary>
			public override int StepCount => mnItem < mContours.Count ? mContours[mnItem].Item1.Segs.Count : 0;
			public override int TotalSteps => mContours.Sum(x => x.Item1.Segs.Count);
			protected override Geometry NextStep()
			{
				var pair = mContours[mnItem];
				Contour cont = mContours[mnItem].Item1;
				if (mnStep == 0)
					mptAt = SimDwg.ToP(cont.Pt, pair.Item2);
				var step = new StreamGeometry { FillRule = FillRule.Nonzero };
				step.Transform = null;  //sim scene has transforms set already
				using (var sg = step.Open())
				{
					sg.BeginFigure(mptAt, false, false);
					// The step cursor and end point are passed by reference, so DrawSeg can move
					// both.
					SimDwg.DrawSeg(cont.Segs, ref mnStep, ref mptAt, sg, pair.Item2);
				}
                mLastStep = step;
                return step;
			}
		}
		/// <summary>
		/// Wraps a scene and queues Add calls in one bin per layer. Remove clears a bin. Redraw,
		/// rendering and SetTransform first commit the queued geometry to the wrapped scene, so
		/// many single steps reach it as a few adds.
		/// </summary>
		private class SceneBuffer : IDwgScene
		{
			private readonly IDwgScene mScene;
			private readonly List<List<(Geometry, Transform)>> mGeoms = new List<List<(Geometry, Transform)>>();

			public SceneBuffer(IDwgScene scene)
			{
				mScene = scene;
			}
			public bool OK => mScene.OK;
            public void Add(Geometry data, ELayer lyr, Transform T = null)
			{
				int nLyr = (int)lyr;
				// Bins are indexed by the layer's integer value; for example, layer value 3 grows
				// the list to four bins.
				while (mGeoms.Count <= nLyr)
					mGeoms.Add(new List<(Geometry, Transform)>());
				mGeoms[nLyr].Add((data, T));
			}
			public ELayer GetLayer(string name, Color32 fill, Color32 stroke, ELayer baselyr = ELayer.Flats)
			{
				return mScene.GetLayer(name, fill, stroke, baselyr);
			}
			public UIElement GetPanel()
			{
				return mScene.GetPanel();
			}
			public void Prepare()
			{
				mScene.Prepare();
			}
			public void Redraw()
			{
				Commit();
				mScene.Redraw();
			}
			public void Remove(ELayer lyr)
			{
				int nLyr = (int)lyr;
				// Nothing is cleared or forwarded for a layer that has never been queued.
				if (mGeoms.Count <= nLyr) return;
				mGeoms[nLyr].Clear();
				mScene.Remove(lyr);
			}
			public Figure RenderFigure(int cx, int cy)
			{
				Commit();
				return mScene.RenderFigure(cx, cy);
			}
			public BitmapSource RenderImage(int cx, int cy)
			{
				Commit();
				return mScene.RenderImage(cx, cy);
			}
			public void SetTransform(MatrixTransform xform, bool redraw = true)
			{
				Commit();
				mScene.SetTransform(xform);
				if (redraw) mScene.Redraw();
			}
			private void Commit()
			{
				for (int lyr = 0; lyr < mGeoms.Count; ++lyr)
				{
					var bin = mGeoms[lyr];
					if (bin.Count == 0) continue;
					var elyr = (ELayer)lyr;
					void DrawMany(IEnumerable<(Geometry, Transform)> batch)
					{
						// Only geometries with no transform or the identity transform are grouped,
						// so dropping their transforms changes nothing.
						if (batch.IsBlank()) return;
						var gg = new GeometryGroup { FillRule = FillRule.Nonzero };
						batch.ForEach(g => gg.Children.Add(g.Item1));
						mScene.Add(gg, elyr);
					}
					// A single queued geometry is passed through with its own transform.
					if (bin.Count == 1)
						mScene.Add(bin[0].Item1, elyr, bin[0].Item2);
					else
					{
						//"Normal" geometries are normal shifted paths - batch them together
						var batch = bin.Where(g => g.Item2 == null || g.Item2 == Transform.Identity);
						DrawMany(batch);
						bin.Except(batch).ForEach(g => mScene.Add(g.Item1, elyr, g.Item2));
					}
					// The bin is emptied so the next commit does not add the same geometry again.
					bin.Clear();
				}
			}
		}
	}
}
