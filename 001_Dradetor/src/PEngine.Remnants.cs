/*
 * Creates remnant records from completed layouts and deletes remnant sheets again, both only under
 * the SheetPro licence. Each touched layout gets a new RemnantState, is saved and fires an edit
 * event.
 */
using System.Collections.Generic;
using System.IO;
using Flux.API;
using System.Linq;

namespace Dradetor;

public static partial class PEngine	
{
	public static void UpdateRemnant(IEnumerable<Id> lytids, IProgressMeter meter = null)
	{	
		if (!Lic.SheetPro)
		{
			return;
		}
		// Passing a meter ignores the AutoRemnant setting and also includes layouts already
		// completed.
		var raw = !meter.IsNull();
		if (lytids.IsBlank() || (!raw && !PX.Settings.Job.AutoRemnant))			
		{
			return; 
		}

		var ctx = new DBSet(true);
		ctx.Lyts.Load(lytids);
		var lyts = raw ? ctx.Lyts.Where(x => x.RemnantCount > 0):
			ctx.Lyts.Where(x => x.RemnantCount > 0 && !x.IsCompleted());
		var allsheets = Sheet.GetAll(lyts.Select(x => x.RM));
		
		foreach (var lyt in lyts)
		{
			var remnants = new List<Remnant>();
			foreach (var rr in lyt.Remnants)
			{
				var sh = allsheets.FirstOrDefault(x => x.ID == lyt.SheetID);
				if (!sh.IsNull())
				{
					var r = new Remnant(lyt.ID, rr, sh) {
						Comments = XLator.XL(Str.RemnantComments, Machine.Get(lyt.MachineID)?.Name, Path.GetFileNameWithoutExtension(lyt.Name)),
						Qty = lyt.Copies,
						Flags = rr.Flags,
					};
					remnants.Add(r);
				}
			}
			Remnant.UpdateDB(remnants);
			lyt.RemnantState = Layout.ERemnantState.Added;
			DB.Save(lyt);
			DB.FireEvent(EntityID.Lyt, lyt.ID, Dradetor.Net.EventOp.Edit);
		}
	}
	

	public static void DeleteRemnant(IEnumerable<Layout> lyts, IProgressMeter meter = null)
	{
		if (!Lic.SheetPro || lyts.IsBlank())
		{
			return;
		}
		var remsheets = new List<Sheet>();
		var entrem = new List<Layout>();
		foreach (var lyt in lyts)
		{
			var sh = EntityUtils.GetRemnantSheets(lyt);
			if (!sh.IsBlank())
			{
				remsheets.AddRange(sh);
				entrem.Add(lyt);
			}
		}
		// Nothing is deleted if any remnant sheet is still in use.
		if (!remsheets.IsBlank() && remsheets.AnyInUse())
		{
			BA.Out(EOut.Error3, XLator.XL(Str.RawMaterialSheetReferenced, Str.Sheet));
			return;
		}
		Sheet.Delete(remsheets);
		using (DB.BatchSave())
		{
			entrem.ForEach(ent => {
				ent.RemnantState = Layout.ERemnantState.Exists;
				DB.Save(ent);
				DB.FireEvent(EntityID.Lyt, ent.ID, Dradetor.Net.EventOp.Edit);
			});
		}
	}
	
}
