// Stand-in for the SolidWorks published-interfaces interop library (SolidWorks.Interop.swpublished), which ships with
// SolidWorks and can't be had here. It declares the interface an add-in implements so that SolidWorks can load it.
// The add-in names it through the older namespace SWPublished; it also imports SolidWorks.Interop.swpublished, which is
// declared below so that import resolves.
using System.Runtime.InteropServices;

namespace SWPublished
{
	/// <summary>What SolidWorks calls on an add-in: connect when it loads, disconnect when it unloads.</summary>
	[ComVisible(true)]
	public interface ISwAddin
	{
		/// <param name="ThisSW">the SolidWorks application object (SldWorks)</param>
		/// <param name="Cookie">the add-in's cookie, passed back in SetAddinCallbackInfo and GetCommandManager</param>
		bool ConnectToSW(object ThisSW, int Cookie);

		bool DisconnectFromSW();
	}
}

namespace SolidWorks.Interop.swpublished
{
	// The add-in imports this namespace; the interface it implements lives in SWPublished.
	internal static class NamespaceMarker { }
}
