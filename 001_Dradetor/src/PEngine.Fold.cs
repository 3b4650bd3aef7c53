namespace Dradetor;

public static partial class PEngine
{
	/// <summary>
	/// <see cref="UpdateBendTooling(Part, Flux.API.Part, BendMachine, bool)"/> for a folding machine:
	/// the part's tooling for the machine takes the status of the part's fold technology.
	/// </summary>
	public static bool UpdateFoldTooling(Part P, Flux.API.Part part, BendMachine bmc, bool ignoreerrors, bool updatePartState, bool useredited)
	{
		var tooling = (BendTooling?)P.Toolings.FirstOrDefault(x => x.MachineID == bmc.ID && x is BendTooling);
		if (tooling == null) P.Toolings.Add((tooling = new BendTooling { MachineID = bmc.ID, PartID = P.ID }));
		// Suppression is read before Reset so that it can be reapplied to the new status.
		bool suppressed = tooling.IsUserSuppressed();
		PartUtils.ClearToolingStatus(P, bmc);
		tooling.Reset(S.IncompleteBP, E.Tooling);
		if (part?.FoldTech == null)
			return false;
		UpdatePartSizes(part, tooling);
		var lvle = GetFoldStatus(part);
		if (suppressed) SuppressTooling(tooling, ref lvle);
		PartUtils.SetToolingStatus(P, bmc, lvle, ignoreerrors, updatePartState, false);
		tooling.Ops = part.FoldTech.Ops.Length;
		tooling.UpdateUserEditedTS(P, useredited);
		ExportBendTooling(P, part, bmc, tooling, PX.Settings.Bend, ESaveOutput.SaveToRepo);
		return true;
	}
}
