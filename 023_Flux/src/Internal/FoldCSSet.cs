/*
 * Holds outlines paired by position with integer tags and returns those whose tag equals a given
 * flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal
{
	internal class FoldCSSet
	{
		public const int DEFORM = 1;
		public const int ADJACENT = 2;
		public const int MOVING = 4;
		public const int GRIP = 8;
		public const int BACKWALLS = 16;
		public const int MOVED = 32;
		public const int SHIM = 64;

		public FoldCSSet(List<Pline> plines, List<int> tags)
		{
			mPlines = plines.ToArray();
			mTags = tags.ToArray();
		}

		public IEnumerable<Pline> Adjacent => this.GetPlines(ADJACENT);
		/// <summary>
		/// Yields the deforming outlines, then the adjacent ones, then the moving ones.
		/// </summary>
		public IEnumerable<Pline> AllMoving => this.Deforming.Concat(this.Adjacent).Concat(this.Moving);
		public IEnumerable<Pline> Deforming => this.GetPlines(DEFORM);
		public IEnumerable<Pline> Moving => this.GetPlines(MOVING);

		private readonly Pline[] mPlines;
		private readonly int[] mTags;

		/// <summary>
		/// Tags are compared by equality rather than a bit test, so a tag of 9 (DEFORM plus GRIP)
		/// matches neither flag.
		/// </summary>
		private IEnumerable<Pline> GetPlines(int tag)
		{
			for (int i = 0; i < mTags.Length; ++i)
			{
				if (mTags[i] == tag)
				{
					yield return mPlines[i];
				}
			}
		}
	}
}
