// Stand-in for the SolidWorks constants interop library (SolidWorks.Interop.swconst), which ships with SolidWorks and
// can't be had here. The add-in reaches the constants through the older namespace SwConst; it also imports
// SolidWorks.Interop.swconst, which is declared below so that import resolves. Only the constants the add-in uses.
namespace SwConst
{
	public enum swDocumentTypes_e
	{
		swDocNONE = 0,
		swDocPART = 1,
		swDocASSEMBLY = 2,
		swDocDRAWING = 3
	}

	public enum swCommandItemType_e
	{
		swCommandItemType_Menu = 1,
		swCommandItemType_Toolbar = 2
	}

	public enum swCommandTabButtonTextDisplay_e
	{
		swCommandTabButton_NoText = 0,
		swCommandTabButton_TextBelow = 1,
		swCommandTabButton_TextHorizontal = 2
	}
}

namespace SolidWorks.Interop.swconst
{
	// The add-in imports this namespace; the constants it uses live in SwConst.
	internal static class NamespaceMarker { }
}
