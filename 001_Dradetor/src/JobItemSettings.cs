/*
 * Exposes one boolean setting, stored and inherited through the Sheaf Get and Set helpers.
 */
namespace Dradetor
{
	public class JobItemSettings: Sheaf
	{
		public JobItemSettings(JobItem site) : base(site) { }
		[YesNo]
		public bool ApplyTextMarking
		{
			get { return Get<bool>(SH.ApplyTextMarking); }
			set { Set<bool>(SH.ApplyTextMarking, value); }
		}
	}
}
