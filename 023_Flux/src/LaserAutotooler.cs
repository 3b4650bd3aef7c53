using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Flux {
	public class LaserAutotooler {
		private Part			P;
		private CutMachine		MC;
		private IStepCollection	Tech;
		LaserCAMSettings		Set;
		private Point2[]		mApproachMarker;							//an approach marker defines which path to take when cutting a closed cut order.

		//.....................................................
		public LaserAutotooler(Part part) {
			P		= part;
			Tech	= part.CutTech;
			MC		= Tech.Config.Machine;
			Set		= Tech.Config.SettingsLaserCAM;
		}

		//.....................................................
		/// <summary>
		/// Tools only what is asked for: ECutAuto.Stitch makes the stitch cuts, as the full tooling does first for
		/// pages with fly-line cutting.
		/// </summary>
		public EResult DoTooling(ECutAuto what) {
			if (Tech.Config.LaserPage == null)
				return EResult.NoLaserPage;
			new StitchCutterCircles (P.CutTech).DoTooling();
			new StitchCutter (P.CutTech).DoTooling ();
			return EResult.OK;
		}

		//.....................................................
		/// <summary>
		/// Called to recreate the Cut Table from the Dwg.
		/// </summary>
		public EResult DoTooling(EDoFlags flags = EDoFlags.Default) {
			var config	= Tech.Config;
			if (config.LaserPage == null) {
				if (!flags.Has(EDoFlags.Quiet))
					FX.Out(EOut.Error, 6052, P.MatlName); //message: "Laser Process is not configured in the active technology and formatting combinations in Configure Cutting For Materials for matl: {0}",
				return EResult.NoLaserPage;
			}

			Tech.CompOnce.Clear();
			GatherSpecialEntities();
			/**
				Do a pre-pass over the drawing, and generate any StitchCuts that may be required
				from option ELaserProcessOptions.FlyLine. We need to do this pre-pass, because
				we need to know all the entities on the drawing in order to make good guesses on
				whether a cuttable element should be merged with a TrialTrace (the path used
				during stitching cutting).
			**/
			
			if(config.LaserPage.ProcOptions.HasFlag (ELaserProcessOptions.FlyLine) && Set.StitchCutDist > 1){
				new StitchCutterCircles (P.CutTech).DoTooling();
				new StitchCutter (P.CutTech).DoTooling ();
			}
			
			// Sheared-sheet handling applies only when the drawing has a single outer contour.
			bool sheet			= Tech.Config.Settings.ShearedSheet && Tech.Dwg.HasOneOuterPline;
			E2Pline	boundEnt	= null;
			List<int> uncutLies = null;
			Dictionary<E2Pline, IStepCollection.Contour> map = [];
			foreach (var ent in P.Dwg.Entities) {
				if (!P.CutTech.NeedToTool(ent) || Tech.HasSteps(ent)) 							//don't have to recreate the cuts
					continue;
				var e2pl	= ent as E2Pline;
				if (e2pl != null  &&  e2pl.Pline.Count > 0) {
					if (sheet && e2pl.Pline.IsOuter && e2pl.Pline.IsClosed) {
						boundEnt		= e2pl;
						uncutLies		= CutLib.UnShearedLies (e2pl.Pline, config.Settings.ShearedSheetMargins);
						// A result of exactly [0, Count] means the whole outline is uncut, so it
						// is tooled as an ordinary contour; otherwise it is skipped and cut later
						// in pieces.
						if (uncutLies.Count != 2 || uncutLies [0] != 0 || uncutLies [1] != e2pl.Pline.Count)
							continue;
						boundEnt	= null;
						uncutLies	= null;
					}
					if (Tech.IsMarkedAsCovered(e2pl))
						continue;
					double apprLie	= GetLockedApproachLie(e2pl);
					// A locked approach prevents macro tooling, since macros set their own entry.
					if ((apprLie.IsNaN() && ToolStdShape(e2pl)) || flags.HasFlag(EDoFlags.OnlySplShapes) || 
					    e2pl.Pline.IsOpen && Set.OpenPlineProcess == Sheaf.EOpenPlineProcess.None)						//have to mark the plines..but some settings dictate not doing that
						continue;							   															//tooled by other method (special shape cutting)
					var cut		= new PlineCut(e2pl, config);
					bool xlat	= cut.CC.LaserOp == (short)ECut.Cut;
					if (!xlat)
						cut.Pierce	= EPierce.None;

					Tech.Add(cut);														//add the cut to the collection		
					map.Add(e2pl, new IStepCollection.Contour(Tech, e2pl, cut));
					if (!apprLie.IsNaN()) {												//if so, apply the approach to the cut
						cut.FixedApproachLie	= (float)apprLie;
						cut.Flags				|= ESFlags.ApproachLieFixed;
						continue;														//can't be constrained
					}
					if (cut.Settings.SlowerCCForConstrainedApproach) {
						// The cut condition is stepped down to slower ones until the approach is
						// unconstrained or no slower condition exists.
						while (cut.IsApproachConstrained) {
							LaserCondition cc = config.LaserPage.GetSlowerCC(cut.CC);
							if (cc == null)
								break;
							cut.CCId	= cc.Id;
						}
					}
				}

				var e2pt	= ent as E2Point;
			    if (e2pt != null) {
					var pc		= new PointCut(e2pt, config);
					pc.Settings.Pierce	= EPierce.Mark;
					Tech.Add(pc);
				}
			}

			// Uncut lies come in vertex pairs; each pair becomes one cut that starts and ends on
			// the sheared edge.
			if (boundEnt != null && !uncutLies.IsBlank() && uncutLies.Count % 2 == 0) {
				for (int ii = 0; ii < uncutLies.Count; ii += 2) {
					int vertex0		= uncutLies[ii];
					int vertex1		= uncutLies[ii + 1];
					var cut			= new PlineCut(boundEnt, config);
					// The start and end vertices are swapped for clockwise cuts so the cut always
					// runs over the uncut span.
					if (cut.ClockwiseCut) {
						cut.FixedApproachLie	= vertex1;
						cut.FixedEndLie 			= vertex0;
					} else {
						cut.FixedApproachLie	= vertex0;
						cut.FixedEndLie 			= vertex1;
					}
					cut.Flags					|= ESFlags.StartOnSheetEdge | ESFlags.EndOnSheetEdge;
					Tech.Add(cut);														//add the cut to the collection	
				}
			}

			//apply finishing rules
			if (!flags.HasFlag(EDoFlags.SuppressFinishingRules))
				Tech.ApplyFinishingRules(map.Values.ToList());

			Tech.RefreshMarkings();

			var seq		= Tech.Sequence;
			Tech.CompOnce.Clear();
			return EResult.OK;
		}

		//.....................................................
		private void GatherSpecialEntities() {
			mApproachMarker	= P.Dwg.Entities.Where(a => a.Layer.Use == Layer2.EUse.ApproachMarker).OfType<E2Point>().Select(a => a.Pt).ToArray();
		}

		//.....................................................
		private double GetLockedApproachLie(E2Pline ep) {
			if (ep.Pline.IsOpen)
				return double.NaN;

			foreach (var am in mApproachMarker)
				if (!ep.Bound.FarFrom(am, 0.001)) {
					Point2 pt	= ep.Pline.GetClosestPoint(am, out int apprIx);
					if (pt.DistTo(am) <= 0.001) {
						// Vertex index plus the fraction along that segment; a lie at or past the
						// count wraps to 0.
						double apprLie	= apprIx + ep.Pline[apprIx].GetLie(am);
						if (apprLie >= ep.Pline.Count)
							apprLie	= 0;
						return apprLie;
					}
				}
			return double.NaN;
		}

		//.....................................................
		private bool ToolStdShape(E2Pline ep) {
			var matMacros	= Set.UseLaserMacros;
			if(MC.Cut.SplShapeMask == 0 || matMacros == Sheaf.ELaserMacro.Off)
				return false;

			var			pl	= ep.Pline;
			if(pl.IsOuter && matMacros != Sheaf.ELaserMacro.InnerOuter)
				return false;

			StdShapeDesc	ssd	= pl.ShapeDesc;
			if(ssd.Id == default)
				return false;

			if(Set.BreakThinMacro && ssd.Args.Length >= 2) {
				// Width-to-height ratio taken as at least 1, so 2 by 10 and 10 by 2 both give 5.
				double thFac	= ssd.Args[0] / ssd.Args[1];
				if(thFac < 1)
					thFac	= 1 / thFac;
				if(thFac >= Set.ThinMacroFactor)
					return false;
			}

			//overlength corners of semi rounded
			if(ssd.Id == ShapeId.CornerRoundSemi && ssd.Args[1] < ssd.Args[0] / 2 - 0.001)
				return false;

			// The approach lie selects the macro vertex where cutting enters, e.g. 1.5 is midway
			// along segment 1.
			double			ssApprLieF	= 1.5;
			double			apprDist	= ssd.Args[0] / 2;

			switch(ssd.Id) {
			case ShapeId.Round:
				ssApprLieF	= 0;
				apprDist   *= 2;	//add some distance 
				break;
			case ShapeId.Hexagon:
			case ShapeId.HalfRound:
				ssApprLieF	= 2.5;
				break;
			case ShapeId.CornerRoundSemi:
				ssApprLieF	= 1;
				// Dividing by about the square root of two limits the approach to the
				// half-diagonal.
				apprDist	= ssd.Args[1] / 1.414;
				break;
			case ShapeId.SquareRot:
				ssApprLieF	= 3;
				apprDist	= ssd.Args[1] / 1.414;
				break;
			}

			if(ssd.Id == ShapeId.CornerRoundFull)		//can't create macros from full rounds, skip for now
				return false;

			// Ending just short of the start lie closes the sliced macro back onto its entry
			// vertex.
			double	ssApprLie	= ssApprLieF - 1.0E-06;
			if(ssApprLieF == 0) ssApprLie = 1.0 - 1.0E-06;		//wrap around: start at the end..small fudge factor so we define which vertex, not a point a long the segment

			Pline	macro		= ShapeMaker.Make(ssd);
			if(macro == null)
				return false;

			macro			= macro.Slice(ssApprLieF, ssApprLie, true);			//slice off the entrypoint and leave the rest
			if(macro == null)
				return false;

			var cut			= new MacroCut(ep, Tech.Config);
			var s			= cut.Settings;
			s.AppLength		= (float)Math.Min(Set.AppLength, apprDist);
			s.AppRadius		= s.EscLength = 0;
			s.AppAngle		= 90;
			Tech.Add(cut);
			return true;
		}
	}
}
