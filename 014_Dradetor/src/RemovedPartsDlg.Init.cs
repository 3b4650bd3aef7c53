using Dradetor.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Dradetor
{
	public partial class RemovedPartsDlg
	{
		// Lists the parts about to be removed; OK goes on with the removal.
		private RemovedPartsDlg(List<PartVM> parts)
		{
			Init(XLator.XL(Str.RemovedParts), EFlag.OKButton | EFlag.CancelButton | EFlag.SizeToContent | EFlag.CloseOnEsc);
			var list = new ListBox { MaxHeight = 400, MinWidth = 300 };
			parts.ForEach(x => list.Items.Add($"{x.Title}  ({x.Qty})"));
			Panel.Add(list);
		}
	}
}
