/*
 * Builds WPF pens from brushes, optionally frozen, and converts a Color32 into a WPF Color. The
 * dashed overload creates its pen unfrozen because a frozen Freezable can no longer be changed,
 * sets the DashStyle, then freezes it if asked.
 */
namespace  Dradetor; 

using System.Windows.Media;

public static class WPFExtenstions {

	public static Pen ToPen( this Brush br, double thickness = 1.0, bool freeze = true) {
		var pen = new Pen( br, thickness);
		if (freeze) pen.Freeze();
		return pen;
		}

	public static Pen ToPen( this Brush br, double[] dashes, double thickness = 1.0, bool freeze = true) {
		var pen = ToPen( br, thickness, freeze: false);
		pen.DashStyle = new DashStyle( dashes, 0.0);
		if (freeze) pen.Freeze();
		return pen;
		}

	public static Color ToColor(this Color32 color) 
		=> Color.FromArgb( color.A, color.R, color.G, color.B);

	}
