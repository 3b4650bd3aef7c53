using Dradetor.Net;

namespace Dradetor
{
	public static partial class PEngine
	{
		/// <summary>Tells the running engine there is work: it looks at its queue on every Works event.</summary>
		public static void SubmitTask() => DB.FireEvent(EventID.Works, null);

		/// <summary>
		/// Checks, outside the database, whether the Flux part in fxFile can be made on the machines
		/// here: a bend machine with its bend tech, a Flux cut machine with its cut tech (MetaCAM
		/// machines are left out). The part is feasible until a machine cannot make it, whose state
		/// and error it then takes. Each machine's part goes to the output folder (Outputs by
		/// machine id). onUpdate sees the result after every machine and stops the check by
		/// returning false.
		/// </summary>
		public static PartFeasibility CheckPartFeasibility(string fxFile, Func<PartFeasibility, bool> onUpdate = null)
		{
			var P = new Part { Name = Path.GetFileNameWithoutExtension(fxFile), Feasible = true };
			var pf = new PartFeasibility(P);
			pf.Outputs["fx"] = fxFile;
			var outDir = Path.Combine(Path.GetTempPath(), "Fennoza", "Feasibility", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(outDir);
			P.SetTmp("OutDir", outDir);
			foreach (var mac in Machine.Available.OfType<NCMachine>().Where(x => !x.IsMCAM))
			{
				var part = Flux.API.Part.Load(fxFile);
				if (part == null)
				{
					P.Feasible = false;
					P.SetState(S.PartDamaged, E.Tooling);
					break;
				}
				try
				{
					if (mac is BendMachine)
						part.MakeBendTech(Flux.API.BendMachine.Get(mac.ID.ToString()));
					else if (mac is CutMachine)
						part.MakeCutTech(Flux.API.CutMachine.Get(mac.ID));
				}
				catch (Flux.API.APIException)
				{
				}
				var (st, state, err) = P.CheckForErrors(part, mac);
				if (st == St.Err && P.Feasible)
				{
					P.Feasible = false;
					P.SetState(state, err);
				}
				var file = Path.Combine(outDir, $"{mac.ID}.fx");
				if (part.SaveFX(file))
					pf.Outputs[mac.ID.ToString()] = file;
				if (onUpdate?.Invoke(pf) == false)
					break;
			}
			return pf;
		}
	}
}
