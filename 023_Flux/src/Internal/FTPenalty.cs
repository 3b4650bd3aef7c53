/*
 * Collects fold issues, each with an optional position tag, and turns them into a summed cost and
 * a readable list.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class FTPenalty
	{
		public enum EIssue
		{
			ENWMount,
			ExtractLift,
			ManualOut,
			ENWPrebend,
			ZBWMount,
			UseENW,
			UseZBW,
			CFrame,
			Blade,
			Jaw,
			AirGap,
			InvalidGrip,
			WeakGrip,
			MagnetGrip,
			NonStdGrip,
			Overturn,
			TableCrash,
			PartPart,
			GripperOverrun,
			SplitAndPack,
			WarnSpanShort,
			ErrSpanTooShort,
			ErrTooShortForHorn,
			BulkTableCrash,
			Narrowing,
			JawCompose,
			NewSide,
			SkipSide,
			FlangeTooHigh,
		};

		private readonly List<EIssue> mIssues = new List<EIssue>();
		private readonly List<int> mIndex = new List<int>();
		/// <summary>
		/// Costs are indexed by the enum's order, so reordering the enum shifts them. For example,
		/// Overturn plus AirGap sums 10 + 1 = 11, and on a rotary machine Overturn adds 10000 more.
		/// </summary>
		private static readonly int[] mCost = new[] { 10, 2, 100, 3, 10, 10, 10, 1000, 1000, 1000, 1, 1000, 10, 1, 10, 10, 5000, 1000, 1000, 1, 2, 500, 1000, 10000, 10, 10000, 4, 4, 5000 };

		public int Cost(FoldMachine mc)
		{
			var tot = 0;

			foreach (var i in mIssues)
			{
				tot += mCost[(int)i];
			}

			if (mc.Rotary)
			{
				if (mIssues.Contains(EIssue.Overturn))
				{
					tot += 10000;
				}
			}

			return tot;
		}

		public string Description
		{
			get
			{
				var sb = new System.Text.StringBuilder();

				for (int i = 0; i < mIssues.Count; ++i)
				{
					var idx = mIndex[i];

					// A negative index prints as S plus its magnitude, a positive one as the
					// number, and zero as nothing: Blade at -2 gives "S2:Blade ".
					if (idx < 0)
					{
						sb.Append($"S{-idx}:");
					}

					if (idx > 0)
					{
						sb.Append($"{idx}:");
					}

					sb.Append(mIssues[i].ToString());
					sb.Append(' ');
				}

				return sb.ToString();
			}
		}

		public void Add(EIssue issue, int index = 0)
		{
			mIssues.Add(issue);
			mIndex.Add(index);
		}
	}
}
