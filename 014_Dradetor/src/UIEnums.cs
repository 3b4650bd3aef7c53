using System;

namespace Dradetor
{
	/// <summary>
	/// What a [CmdSink] method is to the command router: a handler (void), a predicate (bool), or both
	/// (bool with the execute flag).
	/// </summary>
	internal enum FuncType { Predicate, Handler, Both, Unknown }

	/// <summary>
	/// The choices of the check-in dialog. Choices that save carry DoSave. Checking in "with errors"
	/// is the choice that makes the commit ignore the errors found.
	/// </summary>
	[Flags]
	public enum ECheckinOption
	{
		DoSave = 1,
		CheckinChanges = DoSave | 2,
		CheckinChangesWithErrors = DoSave | 4,
		CheckinChangesIgnoreErrors = CheckinChangesWithErrors,
		DiscardChanges_CheckinChanges = DoSave | 8,
		DiscardChanges = 16,
		ContinueEditing = 32,
		Silent = 64,
		AllowOptimize = 128,
	}

	/// <summary>
	/// Which sheets the sheet lists show.
	/// </summary>
	public enum ESheetFilter { All, Standard, Remnant }

	/// <summary>
	/// Sort order of the sheet lists.
	/// </summary>
	public enum ESheetSort { Type, Width, Height, Qty, Area, Grain }

	/// <summary>
	/// Kind of a traced contour point: an arc's end point (CCW when turning left), a full circle.
	/// </summary>
	[Flags]
	internal enum ESeg { None = 0, Arc = 1, CCW = 2, Circle = 4 }
}

namespace Dradetor.Controls
{
	/// <summary>
	/// An entry of the filter popup's list (state panel, filter menu or separator).
	/// </summary>
	internal interface IListItem { }
}

namespace Dradetor
{
	/// <summary>
	/// Table and column names the job and part panels show and query.
	/// </summary>
	public enum J { ID, JobItems, PartNr, SupplierName }
}
