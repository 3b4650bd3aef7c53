/*
 * Describes a fold sequence as sides of ordered operations, each operation holding its flexes and
 * skip state. It can be filled from a fold tech. It can be rebuilt into a solution for a tooler,
 * with one section per side chained to the one before. It can also be queried for whether an
 * operation covering given flexes is skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux.Internal
{
	public class FoldSeqRequest
	{
		public string UseThisSolution;
		public E3Plane ForceBaseplane;
		public List<Side> Sides = new List<Side>();

		public FoldSeqRequest()
		{ }

		public FoldSeqRequest(FoldTech tech)
		{
			// When any post-bend exists, every pre-bend is removed from the passed tech itself
			// before the sides are copied.
			if (tech.Ops.Any(a => a.IsPostBend))
			{
				tech.Ops.Where(a => a.IsPreBend).ForEach(b => tech.RemovePreBend(b));
			}

			Sides.AddRange(tech.Sections.Select(a => new Side(a)));
		}

		public class Op
		{
			public bool Skipped;
			public FoldOp.ESkipReason SkipReason;

			public List<E3Flex> Flexes = new List<E3Flex>();
		}

		public class Side
		{
			public bool Flipped;

			public E3Plane GripPlane;
			public int CardinalDir;
			public double Heading;

			public List<Op> Ops = new List<Op>();

			public Side()
			{ }

			public Side(FoldSection fs)
			{
				GripPlane = fs.GripPlane;
				Flipped = fs.IsFlipped;
				CardinalDir = fs.CardinalDir;
				Heading = fs.Heading;

				foreach (var fo in fs.Ops)
				{
					var op = new Op();
					Ops.Add(op);

					op.Flexes.AddRange(fo.Flexes);
					op.Skipped = fo.IsSkipped;
					op.SkipReason = fo.SkipReason;
				}
			}

			/// <summary>
			/// Moves the ops from the index onward into a new side and keeps their order: five ops
			/// split at 2 leave two here and give three to the new side.
			/// </summary>
			public Side Split(int index)
			{
				var ret = new Side() { Flipped = this.Flipped, GripPlane = this.GripPlane, CardinalDir = this.CardinalDir };

				while (Ops.Count > index)
				{
					ret.Ops.Add(Ops[index]);
					Ops.RemoveAt(index);
				}

				return ret;
			}

			public void Concat(Side other)
			{
				Ops.AddRange(other.Ops);
			}
		}

		internal FTSolution MakeSolution(FTooler tooler)
		{
			var fsecs = new List<FTSection>();

			foreach (var mSide in Sides)
			{
				var fops = new List<FTOp>();

				foreach (var op in mSide.Ops)
				{
					fops.Add(
						new FTOp(tooler.Tech, tooler, mSide.GripPlane, op.Flexes.ToArray(), mSide.Flipped)
						{
							IsSkipped = op.Skipped,
							SkipReason = op.SkipReason,
						});
				}

				// Each section receives the previously built section, so the first receives null.
				var fsec =
					new FTSection(
						tooler, 
						mSide.GripPlane, 
						Geo.V2(1, 0), 
						0, 
						fops.ToArray(),
						mSide.Flipped, 
						fsecs.Count > 0 ? fsecs.Final() : null)
					{
						CardinalDir = mSide.CardinalDir
						,
						Heading = mSide.Heading
					};

				fsecs.Add(fsec);
			}

			// Sides must be non-empty, because the first side's grip plane becomes the solution's
			// base.
			return new FTSolution(tooler, Sides[0].GripPlane, fsecs, false, false);
		}

		/// <summary>
		/// The first op whose flexes intersect the given ones decides the result; with no match the
		/// reason stays None and the result is false.
		/// </summary>
		public bool IsSkipped(E3Flex[] flexes, out FoldOp.ESkipReason reason)
		{
			reason = FoldOp.ESkipReason.None;

			foreach (var s in Sides)
			{ 
				foreach (var o in s.Ops)
				{
					if (o.Flexes.Intersects(flexes))
					{
						reason = o.SkipReason;
						return o.Skipped;
					}
				}
			}

			return false;
		}
	}
}
