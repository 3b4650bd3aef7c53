/*
 * A part tile sized to a fixed slot minus a 10-unit margin (260 by 130), tracking dirtiness by
 * view-model kind.
 */
using Microsoft.WindowsAPICodePack.DirectX.Controls;

namespace Dradetor;
public class PartTileX : PartTile
{
    public PartTileX() : this(null) { }
    public PartTileX(Part? part) : base(part)
    {
        Width = ItemWidth - 10d; Height = ItemHeight - 10d;

    }
    private static readonly double ItemWidth = 270d;
    private static readonly double ItemHeight = 140d;
    /// <summary>
    /// Layout entries use their wrapped part's flag; null or other model types count as clean.
    /// </summary>
    protected override bool IsItemDirty => mVM is PartInLyt pl ? pl.LytPart.Dirty :(mVM is BOMPart bp && bp.Dirty);
}
