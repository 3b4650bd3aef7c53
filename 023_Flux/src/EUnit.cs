namespace Flux
{
    public enum EUnit
    {
        // units of distance
        MM,						// metric
        Inch,
        Metric = MM, Imperial = Inch,
    }
}
