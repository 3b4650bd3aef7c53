/*
 * Placement of a subfigure: its number, a node point, a scale and a matrix that starts at
 * identity.
 */
namespace Flux.Internal
{
	internal class IGSSubFigureInstance : IGSEnt
	{
		public readonly int Subfigure;
		public Point3 Node;
		private double InsertScale;
		public Matrix3 Xfm = Matrix3.Identity;
		public bool IsNested = false;

		public IGSSubFigureInstance(int subfigure, Point3 node, double scale)
		{
			this.Subfigure = subfigure;
			this.Node = node;
			this.InsertScale = scale;
		}

		/// <summary>
		/// Right-multiplies Xfm by the matrix, so successive calls accumulate.
		/// </summary>
		public override bool Transform(Matrix3 mat)
		{
			this.Xfm *= mat;
			return true;
		}
	}
}
