/*
 * Declares a drawing scene that places WPF geometries on named layers with fill and stroke
 * colours, then prepares, redraws or renders itself to a bitmap or Figure of a given size.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using C = System.Windows.Media.Color;

namespace Dradetor
{
    interface IDwgScene
    {
        bool OK { get; }

        void Add(Geometry data, ELayer lyr, Transform T = null);
        ELayer GetLayer(string name, Color32 fill, Color32 stroke, ELayer baselyr = ELayer.Dwg);

        void Prepare();
        void Redraw();
        BitmapSource RenderImage(int cx, int cy);
        Figure RenderFigure(int cx, int cy);

        void Remove(ELayer lyr);
        void SetTransform(MatrixTransform xform, bool redraw = true);

        System.Windows.UIElement GetPanel();
    }
}
