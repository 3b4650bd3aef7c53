/*
 * Start positions: four corners, four sheet corners, part center, or custom.
 */
namespace Flux;

public enum ESimStartCorner
{
	BottomLeft,
	BottomRight,
	TopRight,
	TopLeft,
	SheetBottomLeft,
	SheetBottomRight,
	SheetTopRight,
	SheetTopLeft,
	PartCenter,
	Custom,
}
