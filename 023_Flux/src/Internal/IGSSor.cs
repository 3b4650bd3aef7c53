/*
 * Surface of revolution record: a line number, a generatrix number and start and end angles.
 */
namespace Flux.Internal
{
	internal class IGSSor : IGSEnt
	{
		public readonly int Line;
		public readonly int Generatrix;
		public readonly double StartAng;
		public readonly double EndAng;

		public IGSSor(int line, int entity, double startang, double endang)
		{
			this.Line = line;
			this.Generatrix = entity;
			this.StartAng = startang;
			this.EndAng = endang;
		}
	}
}
