/*
 * Base for IGES entities: common directory fields plus a Transform hook that derived types
 * override to return true.
 */
namespace Flux.Internal
{
	internal class IGSEnt
	{
		public IGS Kind;
		public int XfmID;
		public int Color;
		public int Form;
		public bool IsUsed;
		public bool IsIndependent;
		public int ID;
		private bool Scaled;

		public virtual bool Transform(Matrix3 mat)
		{
			return false;
		}

		/// <summary>
		/// Runs at most once per entity, and an identity scale matrix is skipped.
		/// </summary>
		public void Scale(IGESReader iges)
		{
			if (!this.Scaled)
			{
				this.Scaled = true;

				if (!iges.ScaleXfm.IsIdentity)
				{
					this.Transform(iges.ScaleXfm);
				}
			}
		}
	}
}
