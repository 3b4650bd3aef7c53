using Dradetor.Net;

namespace Dradetor
{
	public static partial class PEngine
	{
		/// <summary>
		/// Bends one part: for each bend machine its route allows, the part's Flux model gets the
		/// machine's bend tech and the part's tooling for the machine takes its status; the part is
		/// then checked in with its feasibility.
		/// </summary>
		public static Flux.API.EResult DoBending(Part P, List<Status>? status = null)
		{
			if (P == null)
				return Flux.API.EResult.NoSolution;
			var part = P.GetFPart();
			if (part == null)
			{
				Checkin(P, S.PartDamaged, E.Tooling);
				return Flux.API.EResult.NoSolution;
			}
			foreach (var bmc in Machine.Available.OfType<BendMachine>())
			{
				E err;
				if ((err = CADRoute.OK(P, bmc)) != 0)
				{
					SuppressTooling(P, bmc, err);
					continue;
				}
				try
				{
					part.MakeBendTech(Flux.API.BendMachine.Get(bmc.ID.ToString()));
					UpdateBendTooling(P, part, bmc, false, true, status, false);
				}
				catch (Flux.API.APIException ex)
				{
					status?.Add(new Status(S.BendInfeasible, ex.ToPXErr(P.StateID), bmc.Name));
				}
			}
			var state = P.GetFeasibility(false);
			P.Feasible = state == S.PartOK;
			Checkin(P, state);
			return Flux.API.EResult.OK;
		}

		/// <summary>
		/// Cuts one part without the Trek engine: for each cut machine its route allows, a MetaCAM
		/// machine takes the part as tooled in the MetaCAM engine, a Flux machine the part's cut
		/// tech from Flux; the part is then checked in with its feasibility.
		/// </summary>
		static Flux.API.EResult DoCutTooling(Part P)
		{
			if (P == null)
				return Flux.API.EResult.NoSolution;
			foreach (var mc in Machine.Available.OfType<CutMachine>())
			{
				E err;
				if ((err = CADRoute.OK(P, mc)) != 0)
				{
					SuppressTooling(P, mc, err);
					continue;
				}
				try
				{
					if (mc.IsMCAM)
						UpdateCutTooling(P, (MetaCAMLib.IaPart)GetMCAMEngine().OpenPart(Local.GetDXF(P)), mc, false);
					else
					{
						var part = P.GetFPart();
						part?.MakeCutTech(Flux.API.CutMachine.Get(mc.ID));
						UpdateCutTooling(P, part, mc, false);
					}
				}
				catch (Exception ex)
				{
					ex.LogToFile("Problem in updating the tooling");
				}
			}
			var state = P.GetFeasibility(false);
			P.Feasible = state == S.PartOK;
			Checkin(P, state);
			return Flux.API.EResult.OK;
		}

		/// <summary>
		/// Cuts the result's part with Flux: the part's Flux model gets the machine's cut tech and is
		/// saved as the result's MC file; the cut tech is the result's solution (none when Flux
		/// could not cut it).
		/// </summary>
		static void DoFluxCutting(CutResult rr)
		{
			try
			{
				var part = rr.Part.GetFPart();
				part.MakeCutTech(Flux.API.CutMachine.Get(rr.Machine.ID));
				part.SaveFX(rr.MCFile);
				rr.Solution = part.CutTech;
			}
			catch (Exception ex)
			{
				ex.LogToFile("Problem in cutting with Flux");
				rr.Solution = null;
			}
		}

		/// <summary>
		/// Records a cut result on its part: the part's tooling for the machine takes the cutting
		/// status (from the result's status ini for MetaCAM, from its cut tech for Flux), the status
		/// goes to the work result, and the outputs are exported.
		/// </summary>
		static bool UpdateCutTooling(CutResult tech, bool ignoreissues, bool updatePartState, bool useredited)
		{
			var (P, mac) = (tech.Part, tech.Machine);
			if (P == null || mac == null)
				return false;
			var tooling = (CutTooling?)P.Toolings.FirstOrDefault(x => x.MachineID == mac.ID && x is CutTooling);
			if (tooling == null)
				P.Toolings.Add(tooling = new CutTooling { MachineID = mac.ID, PartID = P.ID });
			// Suppression is read before Reset so that it can be reapplied to the new status.
			bool suppressed = tooling.IsUserSuppressed();
			PartUtils.ClearToolingStatus(P, mac);
			tooling.Reset(S.IncompleteBP, E.Tooling);
			(St, S, E) st = mac.IsMCAM && tech.Ini != null ? P.GetCuttingStatus(tech.Ini, mac, tech.Material, tech.Thickness) : GetCuttingStatus(tech);
			if (suppressed)
				SuppressTooling(tooling, ref st);
			PartUtils.SetToolingStatus(P, mac, st, ignoreissues, updatePartState, false);
			tooling.LTTPage = tech.LTTPage;
			tooling.UpdateUserEditedTS(P, useredited);
			tech.Status = new Status(tooling.StateID, tooling.ErrorCode, mac.Name);
			tech.Result?.Status?.Add(tech.Status);
			ExportCutTooling(tech, tooling, ESaveOutput.SaveToRepo);
			return true;
		}

		/// <summary>
		/// With the bend setting ApplyFlatCorrection on, a part the machine can bend gets its flat
		/// unfolded again over the machine's bend tech and saved as the part's Flux data, so cutting
		/// works from the flat the machine bends.
		/// </summary>
		public static void ApplyFlatCorrection(Part P, Flux.API.Part part, Tooling tooling, BendSettings cbm = null)
		{
			cbm ??= PX.Settings.Bend;
			if (part?.BendTech == null || cbm?.ApplyFlatCorrection != true || tooling.Status == St.Err)
				return;
			part.UnfoldTo2D(true);
			P.SaveFX(part);
		}
	}
}
