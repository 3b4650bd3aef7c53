/*
 * Bit flags for saving; Default is zero and sets none of them.
 */
namespace Flux;

[Flags] public enum ESaveFX
{
	Default         = 0,
	NoThumbnail     = 1, // no thumbnail is saved
	MMF             = 2,
	Diagnostic      = 4,
	Tandem          = 8,
	TestData        = 16,
	KeepHistory     = 32,
}
