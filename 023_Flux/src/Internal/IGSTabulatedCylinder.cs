/*
 * Tabulated cylinder record: a generatrix number and an end point, which is the only part
 * Transform moves.
 */
using System;

namespace Flux.Internal
{
	internal class IGSTabulatedCylinder : IGSEnt
	{
		public readonly int Generatrix;
		public Point3 End;

		public IGSTabulatedCylinder(Int32 generatrix, Point3 end)
		{
			this.Generatrix = generatrix;
			this.End = end;
		}

		public override bool Transform(Matrix3 mat)
		{
			this.End *= mat;
			return true;
		}
	}
}
