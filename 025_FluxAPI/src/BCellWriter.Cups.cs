using System.Collections.Immutable;

namespace Flux.BNC
{
    internal partial class BCellWriter
    {
        /// <summary>
        /// The suction cup types the cell program lists, numbered from 1 in this order: the cups of
        /// the left and right regrip stations, then those of the cup gripper's configuration.
        /// </summary>
        public ImmutableArray<BSuctionCup> SuctionCups
        {
            get
            {
                if (mCups.IsDefault)
                {
                    List<BSuctionCup> cups = [];
                    for (int i = 0; i < 2; i++)
                    {
                        BRegripStn rss = BRegripStn.Get(mCell.RegripStnId + i);
                        BCComponent? comp = mCell.RegripStns.Where(a => ((BRegripStn)a.Item).Right == (i == 1)).FirstOrDefault();
                        if (comp != null)
                            rss = (BRegripStn)comp.Item;
                        string typ = comp != null ? comp.CupTypes[0] : rss.CupType;
                        cups.Add(BSuctionCup.SafeGet(typ));
                    }
                    if (mCell.Gripper is BCupGrip && mCell.Pickup.GripConfig is BCupGripConfig cfg)
                        cups.AddRange(cfg.CupType.Select(BSuctionCup.SafeGet));
                    mCups = cups.NonNull().Distinct().ToIArray();
                }
                return mCups;
            }
        }

        /// <summary>The suction groups; filled by reading <see cref="SuctionMounts"/>.</summary>
        public ImmutableArray<SuctionGroup> SuctionGroups => mSuctionGroups;
    }
}
