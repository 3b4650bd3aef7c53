/*
 * Renders a QRCode grid, quiet zone included, into a square Figure at one pixel per module. Dark
 * modules are painted black, optionally after zeroing every fourth byte starting at offset 3.
 */
namespace Dradetor;

public static class SymCodeExtensions {
    public static Figure ToFigure(this QRCode code, bool transparent = false) {
        bool[,] modules = code.Data;
        int size = modules.GetLength(0);
        Figure fig = Figure.Blank(new NPoint2(size, size));
        if (transparent) {
            for (int i = 0; i < fig.Data.Length; i += 4)
                fig.Data[i + 3] = 0;
            }
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                if (modules[x, y])
                    fig.SetPixel(x, y, Color32.Black);
        return fig;
        }
    }
