using System.Linq;

namespace Flux
{
	public abstract partial class BCellTech
	{
		public partial class ItemData
		{
			/// <summary>A component as it is saved in the cell layout (cellconfig.curl; see LoadConfig).</summary>
			public ItemData(CellComponent c)
			{
				Id = c.Item.Id;
				Name = c.Item.Name;
				Xfm = c.Xfm.ToCS();
				Args = c.Args?.ToArray();
				CupTypes = c.CupTypes.IsDefault ? null : c.CupTypes.ToArray();
				Pickup = c.ForPickup;
				Deposit = c.ForDeposit;
			}
		}
	}
}
