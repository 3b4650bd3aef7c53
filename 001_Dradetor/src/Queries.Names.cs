namespace Dradetor
{
    /// <summary>Names of the stored queries (wad:core/queries.txt) the code runs.</summary>
    public static class EQ
    {
        public const string LayoutsInAssy = nameof(LayoutsInAssy);
        public const string Assy_LytAssembly = nameof(Assy_LytAssembly);
        public const string JobsInLayout = nameof(JobsInLayout);
    }

    /// <summary>The profiles the nesting code names.</summary>
    public static class Profiles
    {
        public const P Layout = P.Layout;
        public const P ASM = P.Assy;
    }
}
