/*
 * Document glob for component view models; it adds nothing to the base document UI.
 */
using System.Collections.Generic;

namespace Dradetor
{
	internal class ComponentGlob: DocGlob<ComponentVM>
	{
		public ComponentGlob(ComponentVM vm): base(vm) {}
		
		public override void GetUI(List<GElement> set)
		{
			base.GetUI(set);
		}
	}
}
