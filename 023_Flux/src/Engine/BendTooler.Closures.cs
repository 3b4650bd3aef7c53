using System.Collections.Generic;

namespace Flux
{
	public partial class BendTooler
	{
		/// <summary>
		/// The setups list that the setup assigners (BendTooler.7.cs) index into.
		/// </summary>
		private sealed class aac
		{
			public List<BendSetup> setups;
		}
	}
}
