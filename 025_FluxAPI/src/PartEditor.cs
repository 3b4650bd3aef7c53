/*
 * Opens an engine part editor for a Part, registers it with Hub.Edit, applies the requested skin
 * and activates it. Close goes through Sys.CloseEditor with the original part.
 */
using Flux;
using mf;

namespace Flux.API
{
	public class PartEditor
	{
		/// <summary>
		/// Values are cast directly to and from the engine EPartView, so they must keep its
		/// numbers. Auto (99) leaves the engine's own view unchanged.
		/// </summary>
		public enum ESkin
		{
			Drawing = 1,
			SurfaceModel = 4,
			Model = 3,
			Bend = 7,
			Fold = 8,
			Cut = 6,
			Auto = 99
		}

		internal Flux.PartEditor Q;

		internal Part P;

		public Part Part => API.Part.Wrap(Q.Part);

		public ESkin Skin
		{
			get
			{
				return (ESkin)Q.Skin;
			}
			set
			{
				Q.Skin = (EPartView)value;
			}
		}

		public bool IsActive => Flux.PartEditor.Current == Q;

		public PartEditor(Part part, ESkin skin = ESkin.Auto)
		{
			P = part;
			Q = new Flux.PartEditor(part.Q);
			Hub.Edit(Q);
			if (skin != ESkin.Auto)
			{
				Q.Skin = (EPartView)skin;
			}
			Q.Activate(active: true);
		}

		public void Close()
		{
			Sys.CloseEditor(P);
		}

		public void Activate(bool active)
		{
			Q.Activate(active);
		}

		public void ShowCutting()
		{
			Q.ShowCutting();
		}

		public void ShowBending()
		{
			Q.ShowBending();
		}
	}

}
