/*
 * Adds a downward navigation entry to the document glob that calls GoTo(0) on the view model,
 * unless its part list is blank.
 */
namespace Dradetor
{
	internal class AsmGlob: DocGlob<AssyVM>
	{
		public AsmGlob(AssyVM vm): base(vm) {}
			
		public override void GetUI(System.Collections.Generic.List<GElement> set)
		{
			base.GetUI(set);
			set.AddNavigate(GNavigate.EDir.Down, EGTag.Parts, OpenParts);
		}

		private void OpenParts()
		{
			if (mVM.Parts.IsBlank())
				return;
			mVM.GoTo(0);
		}
	}
}
