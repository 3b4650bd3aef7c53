using Dradetor.Net;

namespace Dradetor;

public static partial class PEngine
{
	/// <summary>Running counts of the tasks this engine process has started, numbered in its log.</summary>
	internal static int NestingTasks, CutTasks, MiscQTasks;

	/// <summary>Cutting and nesting run through the Trek engine when it is installed; otherwise through
	/// the MetaCAM engine.</summary>
	public static bool UseTrekEngine => PX.TrekExe.IsFile();

	/// <summary>The engine process (pengine) is running on this machine.</summary>
	public static bool IsRunning => System.Diagnostics.Process.GetProcessesByName("pengine").Length > 0;

	static readonly object _sLytSync = new object();
	static string sLytPrefix;

	/// <summary>Loads the item and checks it out to the engine in the given working state; null when it
	/// is gone or somebody else has it.</summary>
	static T Checkout<T>(Id id, S state) where T : Document
	{
		var item = DB.Load<T>(id);
		if (item == null || !item.Checkout(null))
			return null;
		item.SetState(state);
		return item;
	}

	/// <summary>Leaves the item in the state (and error) the work ended with and checks it back in.</summary>
	static void Checkin(IWorkItem item, S state, E error = E.Success)
	{
		item.SetState(state, error);
		item.Checkin(null);
	}

	/// <summary>Refreshes the layouts the part has made dirty (auto refresh of dirty layouts).</summary>
	static void AutoRefreshLayouts(Id partId)
	{
		var lyts = GetLinkedLayoutsForDirtyMarking(partId, candidates: false).ToList();
		if (!lyts.IsBlank())
			RefreshOutOfDateLyts(lyts);
	}

	/// <summary>A job is completed when every one of its items has been made in full.</summary>
	public static bool IsJobCompleted(Id jobid)
		=> DB.Query<Id>("SELECT TOP 1 ID FROM JobItems WHERE JobID={0}", jobid) > 0
		&& DB.Query<Id>("SELECT TOP 1 ID FROM JobItems WHERE JobID={0} AND QtyDone < Qty", jobid) == 0;
}
