using System.Windows;

namespace Flux
{
	/// <summary>
	/// Base for an operaton that corrects or tweaks commands for its contour.
	/// </summary>
	internal class ContourCorrection
	{	
	}
}
