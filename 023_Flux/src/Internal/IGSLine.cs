/*
 * Line entity whose Transform applies the matrix to its wrapped Line3.
 */
namespace Flux.Internal
{
	internal class IGSLine : IGSEnt
	{
		public readonly Line3 Line;

		public IGSLine(Line3 line)
		{
			this.Line = line;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.Line.Xform(mat);
			return true;
		}
	}
}
