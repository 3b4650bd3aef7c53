/*
 * Provides two glob bases for documents. DocGlob adds a header built from the document's
 * translated profile ID and its title, cut to 16 characters, when the view model's object is a
 * Document. DocsGlob shows only a selection-count header for several view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
	internal class DocGlob<T>: ItemGlob<T>
		where T: DocVM
	{
		protected DocGlob(T item): base(item)
		{
			mVM = item;
		}
		
		public override void GetUI(List<GElement> set)
		{
			// When the object isn't a Document, the base item UI with its transition buttons and
			// navigation is skipped as well.
			if (!(mVM.Obj is Document doc))
				return;
			base.GetUI(set);
			var name = mVM.Title;
			set.AddHeader($"{doc.ProfileID.XL()}: `{name.Limit(16, true)}`");
		}
		public override void GetTips(List<GElement> set)
		{
			set.AddHeader((mVM.Obj as Document)?.ToString() ?? "");
		}
	}
	
	internal class DocsGlob<T>: Glob
		where T: DocVM
	{
		protected readonly IEnumerable<T> mVMs; 
		protected DocsGlob(IEnumerable<T> vms): base(vms)
		{
			mVMs = vms;
		}
		
		public override void GetUI(List<GElement> set)
		{
			set.AddHeader(Str.GlbSelCount.XL(mVMs.Count()));
		}
	}
}
