/*
 * Request for one operation with left and right limit flags and spans kept sorted by their lower
 * bound; the single-span constructor wraps one span in an array.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal
{
	internal class ZBWRequest
	{
		public FTOp Op;
		public List<DRange> Spans = new List<DRange>();
		public bool LeftLimit;
		public bool RightLimit;
		public bool? LeftBlade;
		public bool Assigned;

		public ZBWRequest(FTOp op, bool leftLimit, bool rightLimit, DRange span)
			: this(op, leftLimit, rightLimit, new[] { span })
		{ }

		public ZBWRequest(FTOp op, bool leftLimit, bool rightLimit, IEnumerable<DRange> spans)
		{
			Op = op;
			LeftLimit = leftLimit;
			RightLimit = rightLimit;
			Spans.AddRange(spans.OrderBy(a => a.Min));
		}
	}
}
