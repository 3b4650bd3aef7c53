/*
 * Import kinds as single-bit values that can be combined as flags.
 */
namespace Excel.Cmd;

public enum EImportType
{
	JobOrder = (1 << 0),
	PartOrder = (1 << 1),
}
