namespace Flux.API
{
    // This flag indicates whether a GAP should be applied. It takes precedence over software QA.
    public enum EGapFlags
    {
        KEEP2D = 1, //The DXF should be flattened using 2D projections.
        KEEP3D = 2, //The DXF has already been adjusted for bend allowance.
        APPSETTING = 3 //GAPs should be applied according to the software QA setting for KEEP3D.
    }
}
