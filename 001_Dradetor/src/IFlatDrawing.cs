/*
 * Describes a flat drawing with bounds and a highlight switch, and a layout drawing that also
 * lists its part names and highlights a given set, returning an int.
 */
using System.Collections.Generic;
using System.Windows;

namespace Dradetor
{
    public interface IFlatDrawing
    {
        Rect Bounds { get; }
        bool IsHighlighted { get; set; }
    }

    public interface ILytDrawing : IFlatDrawing
    {
        IEnumerable<string> GetParts();
        int Highlight(IEnumerable<string> parts);
    }
}
