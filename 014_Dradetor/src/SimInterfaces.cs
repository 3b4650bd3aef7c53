using System;
using System.Collections.Generic;

namespace Dradetor
{
	/// <summary>
	/// A simulation view (cutting or 3D) that a document and machine can be plugged into, and that
	/// highlights the items a choice context picks.
	/// </summary>
	public interface DorlaNiaDwg
	{
		bool Plug(Document doc, Machine mac);
		void Highlight(IEnumerable<Guid> items, IChoiceContext ctx);
	}
}
