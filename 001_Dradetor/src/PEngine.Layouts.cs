/*
 * Names new layouts and rewrites layout files after an edit or a change of laser technology page.
 * The interactive name prefix is cached under _sLytSync and cleared when factory settings change.
 * UpdateLTT routes Flux layouts through UpdateLayout, which saves the file, nest data and tools,
 * then fires job, layout and part edit events.
 */
using Flux.API;
using MetaCAMLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;


namespace Dradetor;

public static partial class PEngine
{
	#region Interactive Workflow
	/// <summary>
	/// Clearing the cache makes the next InteractiveLytPrefix read reload the setting.
	/// </summary>
	static void OnFactoryDataChanged(EFactoryData data, object arg2, object arg3) {
		if (data == EFactoryData.Settings) {
			lock (_sLytSync) {
				sLytPrefix = null;
			}
		}
	}
	
	/// <summary>
	/// Engine users always use "P". The number comes from a database counter keyed by prefix, so
	/// each prefix counts on its own.
	/// </summary>
	internal static string NextLytName {
		get {
			var rprefix = Vault.IsEngine(DB.User) ? "P" : InteractiveLytPrefix;
			return rprefix + DB.NextID("PX:AutoLytFilename." + rprefix).ToString();
		}
	}
	
	public static string InteractiveLytPrefix {
		get {
			// An empty setting falls back to "P"; the upper-cased value is cached until settings
			// change.
			lock (_sLytSync) {
				if (!sLytPrefix.IsBlank())
					return sLytPrefix;
				var frtype = PX.Settings.Job.InteractiveSheetnamePrefix;
				sLytPrefix = frtype?.ToUpper();
				if (sLytPrefix.IsBlank())
					sLytPrefix = "P";
				return sLytPrefix;
			}
		}
	}
	
	#endregion

	public static bool IsCompleted(this Layout L)
	{
		// A layout counts as completed when any of its layout works is in the Completed state.
		return DB.Query<int>($"SELECT COUNT(ID) FROM Works WHERE ItemType={{0}} AND ItemID IN ({{1}}) AND StateID ={{2}}",
			EntityID.Lyt, L.ID, EState.Completed) > 0;
	}
	
	public static void UpdateLayout(this Layout L, object obj, bool useredited = false)
	{
		static void SaveLyt(Flux.API.Layout lay, string path)
		{
			using var f = BA.OpenWrite(path);
			lay.Save(f);
		}

		Dictionary<Guid, PTool> tools = null;
		var updated = false;
		// Accepts either a MetaCAM or a Flux layout; for any other object nothing is saved and no
		// events fire.
		switch (obj)
		{
			case MetaCAMLib.IaLayout mcam:
				using (var td = TmpDir.New())
				{
					mcam.SaveAs(Local.GetFile(L), 0);
					L.UserEdited = useredited;
					L.SetSheetSize((float)mcam.GetNumericProp(12), (float)mcam.GetNumericProp(13), new Margin2());
					Dradetor.Nesting.MCAMNesting.Save(mcam, L, (string)td, ref tools);
					updated = true;
				}
				break;
			case Flux.API.Layout fx:
				var path = Local.GetFile(L);
				L.UserEdited = useredited;
				L.SetSheetSize(fx.SheetSize.X, fx.SheetSize.Y, fx.SheetMargin);
				var nest = new Dradetor.Nesting.Nest(L)
				{
					Path = path,
					UpdateState = false,
					Width = L.Width,
					Height = L.Height,
					Sheet = new Nesting.NestSheet(Sheet.All.First(x => x.SheetID == L.SheetID), 0)
				};
				nest.Sheet.SetMachine(CutMachine.Get(L.MachineID));
				nest.Set(fx);
				SaveLyt(fx, path);
				nest.Save(ref tools, PX.Settings.Job);
				updated = true;
				break;
		}
		if (!tools.IsBlank())
		{
			PTool.UpdateDB(tools.Values);
		}
		if (updated)
		{
			L.GetJobs().ForEach(x => AsyncUpdate(x));
		}
		void AsyncUpdate(Id jid)
		{
			DB.FireEvent(EntityID.Job, jid, Dradetor.Net.EventOp.Edit);
			DB.FireEvent(EntityID.Lyt, L.ID, Dradetor.Net.EventOp.Edit);
			DB.FireEvent(EntityID.Part, Dradetor.Net.EventOp.Edit);
		}
	}

	public static void UpdateLTT(this IEnumerable<Layout> lyts, PageRef pageRef, IProgressMeter progress = null)
	{
		if (lyts.IsBlank())
		{
			return;
		}
		// The first layout's machine is used for every layout, and only cut machines are handled.
		var dfm = Machine.Get(lyts.First().MachineID);
		if (dfm is not CutMachine cutmac) return; //only cutmachines implemeted as of now
		using var td = TmpDir.New();
		foreach (var l in lyts)
		{
			if (progress.IsCancelled())
			{
				return;
			}
			var ldir = td.Sub(l.Name.GetNameWOExtn());
			var refpath = Local.GetFile(l);
			var copypath = ldir.Combine(Path.GetFileName(refpath));
			File.Copy(refpath, copypath, true);
			// MetaCAM layouts only record the page name; Flux layouts load a temp copy and are
			// rewritten through UpdateLayout only when the page changes and the machine allows it.
			if (cutmac.IsMCAM) {
				l.LTTPage = pageRef.Desc;
				DB.Save(l);
			} else {
				var fxlay = Flux.API.Layout.Load(copypath);
				//skip processing if same as before
				if (fxlay.Config.LaserPage.Name == pageRef.Desc) continue;
				
				var laserPage = Flux.API.CutMachine.Get(cutmac.MachineID).LaserDB.AllowedPages.FirstOrDefault(x => x.Name == pageRef.Desc);
				if (laserPage != null)
				{			
					fxlay.Config.LaserPage = laserPage;
					UpdateLayout(l, fxlay);
				}
			}
			progress.ReportOne();
		}
	}
	
}
