/*
 * Lists shell enumeration options as single bits from 0x20 to 0x800, combinable with | although
 * the enum has no Flags attribute.
 */
namespace Dradetor
{
    public enum SHCONTF
    {
        Folders = 0x0020,
        NonFolders = 0x0040,
        Hidden = 0x0080,
        InitOnFirstNext = 0x0100,
        NetPrinterSearch = 0x0200,
        Shareable = 0x0400,
        Storage = 0x0800
    }
}
