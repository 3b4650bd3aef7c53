using EResult = Flux.API.EResult;

namespace Dradetor;

public static partial class PEngine
{
	/// <summary>
	/// Signs the engine in as the user its starting process handed on (pxuserkey, pxpasskey), the
	/// password checked as at any login. Without them no user is signed in.
	/// </summary>
	public static void Login() => DB.Login();

	/// <summary>
	/// Imports a part left ReadyToImport: its CAD file is loaded through Flux; its name, material,
	/// formings and sizes are taken from it; the flat is normalised and exported, and the Flux part
	/// is saved as the part's FX content. The part then waits for bend tooling when it has bends,
	/// else for cut tooling. A part that fails is left in an error state with its error code, and a
	/// Flux failure is passed on once the part is checked in. The outcome is added to status.
	/// </summary>
	public static EResult ImportPart(Id partid, List<Dradetor.Net.Status>? status = null)
	{
		var P = Checkout<Part>(partid, S.ImportingPart);
		if (P == null) return EResult.InternalError;
		var set = PX.Settings.Import;
		var state = S.PartDamaged;
		var error = E.PartDamaged;
		try
		{
			LogS($"Importing {P.Name}...");
			var part = FX.OpenPart(P.GetCADFile());
			if (part == null) return EResult.InvalidFile;
			Dictionary<string, string>? ppi = null;
			ResolvePartname(P, set, ref ppi);
			ResolveMaterial(P, set, ppi);
			if (P.Thickness <= 0) P.Thickness = (float)part.Info.Thickness;
			IdentifyFormings(P, part);
			if (part.Dwg == null) part.UnfoldTo2D();
			NormalizePart(P, part, set);
			var dwg = part.Dwg;
			if (dwg != null) P.Size2D = new Size2(dwg.Size.X, dwg.Size.Y);
			var model = part.Model;
			if (model != null)
			{
				P.Size3D = new Size3(model.Size.X, model.Size.Y, model.Size.Z);
				P.BendCount = model.Bends;
			}
			P.SaveFX(part);
			ExportFlatOutput(P, part, set, PX.Env);
			error = P.CheckForErrors(part).Item3;
			state = error != E.Success ? S.GeometryNeedsReview : P.CanBendTool() ? S.ReadyToBend : S.ReadyToCut;
			LogF("Done.");
			return EResult.OK;
		}
		catch (Flux.API.APIException e)
		{
			var code = e.ToPXErr(P.StateID);
			if (code > 0) error = code;
			LogF(e.Message);
			throw;
		}
		finally
		{
			DB.Save(P);
			Checkin(P, state, error);
			status?.Add(new Net.Status(state, error, P.Name));
		}
	}
}
