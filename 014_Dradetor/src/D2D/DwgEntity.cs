using System.Windows.Media;
using Microsoft.WindowsAPICodePack.DirectX.Direct2D1;

namespace Dradetor.D2D
{
	/// <summary>
	/// One drawn geometry: its Direct2D geometry (G), the WPF geometry it was made from (WG), its layer,
	/// the transform applied at render time, and its fill rule.
	/// </summary>
	class DwgEntity : System.IDisposable
	{
		public Microsoft.WindowsAPICodePack.DirectX.Direct2D1.Geometry G;
		public System.Windows.Media.Geometry WG;
		public DwgScene.Layer Lyr;
		public Matrix Xform = Matrix.Identity;
		public FillMode Fill;
		public bool IsSelected;

		public void Dispose()
		{
			G?.Dispose();
			G = null;
		}
	}
}
