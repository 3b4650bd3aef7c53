using Dradetor.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Dradetor
{
	public partial class PartCatalog
	{
		private partial class PartWarningDlg
		{
			// Shows the picked parts that are added to the job (or to the parts list when there is
			// no job) with their quantities; OK adds them.
			private PartWarningDlg(List<PartVM> parts, List<PickedPart> addedprts, JobVM job)
			{
				Init(XLator.XL(Str.Warning) + (job == null ? "" : ": " + job.Title), EFlag.OKButton | EFlag.CancelButton | EFlag.SizeToContent | EFlag.CloseOnEsc);
				var list = new ListBox { MaxHeight = 400, MinWidth = 300 };
				addedprts.ForEach(x => list.Items.Add($"{x.PrtName}  ({x.Qty})"));
				Panel.Add(list);
			}
		}
	}
}
