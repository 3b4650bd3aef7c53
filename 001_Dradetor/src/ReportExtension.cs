/*
 * Computes sheet weight as scaled area times density times thickness.
 */
namespace Dradetor
{
    static class ReportExtension
    {
        public static double GetWeight(this RawMaterial rm, Layout L, Size2 size)
        {
            if (rm == null) return 0;
            // Falls back to the layout's material density; with neither, weight is zero.
            var mat = rm.Matl?.Density ?? Material.Find(L.Material)?.Density;
            var area = (size.X / 1000f) * (size.Y / 1000f);
            return area * mat.GetValueOrDefault() * rm.Thickness;
        }
    }
}
