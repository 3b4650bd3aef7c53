/*
 * Meshes the surfaces once under the given transform, keeps their joint bound, and passes every
 * section request on to a simple aligned slicer.
 */
namespace Flux
{
	class AlignedMeshSection
	{
		private readonly IAlignedMeshSlicer mSlicer;
		public AlignedMeshSection(IEnumerable<Surface> surfs, Matrix3 xfm)
		{
			var meshes = TrimUtil.ToMeshes(surfs, xfm, out var bound);
			Bound = bound;
			mSlicer = new SimpleAlignedSlicer (meshes);
		}
		
		public Bound3 Bound { get; }
		public IEnumerable<Pline> GetSection(Single at, Boolean alongX,  List<Point2f> dbgIntersectionSegPts) =>
			mSlicer.GetSection(at, alongX, dbgIntersectionSegPts);
	}
}
