using System.Collections.Generic;

namespace Flux
{
	public partial class BendTooler
	{
		/// <summary>
		/// The setups list that the setup assigners (BendTooler.Types.cs) index into.
		/// </summary>
		private sealed class SetupList
		{
			public List<BendSetup> setups;
		}
	}
}
