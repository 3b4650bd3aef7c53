/*
 * Exposes a nest job's part entry through the API by wrapping an internal Flux.NestPart (Q). It
 * forwards quantities, priority, group, rotation and the common-line flag to Q, and reads area,
 * size and weight from the underlying part drawing. ToAPIStatus folds internal states into the
 * smaller public EStatus set. LayoutNumbers scans the owning job's patterns to list where the part
 * is used.
 */
using Flux;
using System;
using System.Linq;
using System.Text;

namespace Flux.API
{
    public class NestPart
	{
		/// <summary>
		/// Public status codes. Several internal mismatch states collapse into MaterialMismatch,
		/// and any unmapped state becomes BadNestData (see ToAPIStatus).
		/// </summary>
		public enum EStatus
		{
			OK = 0,
			BadNestData = 1,
			MaterialMismatch = 2,
			OutlineMissing = 3,
			DrawingMissing = 4,
			CorruptFile = 5,
			FileNotFound = 6
		}

		/// <summary>
		/// Rotate casts these directly to and from Flux.NestPart.ERotationConstraints, so the
		/// numeric values must match that enum's values.
		/// </summary>
		public enum ERotationConstraint
		{
			Free = 0,
			D90 = 90,
			D180 = 180,
			D180Offset = 181,
			D360 = 360,
			D360Offset = 361
		}

		internal readonly Flux.NestPart Q;

		private PartDwgPicture mPicture;

		internal NestPart(Flux.NestPart q) { Q = q; }

		/// <summary>
		/// A null internal part gives null rather than a wrapper around nothing.
		/// </summary>
		internal static NestPart Wrap(Flux.NestPart q) => q == null ? null : new NestPart(q);

		[Rep(EGTag.Area)] public double Area => Q.Part.Dwg.Area;

		[Rep(6269)] public string FileName => Q.Filename;

        #region public
        public EGrain Grain { get => (EGrain)Q.Grain; set => Q.Grain = (Flux.EGrain)value; }

        [Rep(6270)] public int Group { get => Q.Group; set => Q.Group = value; }

        /// <summary>
        /// One-based, so internal Index 0 shows as 1.
        /// </summary>
        [Rep(6271, AutoInclude = true, Width = 20)] public int SerialNo => Q.Index + 1;

        public int MaxQty { get => Q.Quantity.Max; set => Q.Quantity.Max = value; }

        public int MinQty { get => Q.Quantity.Min; set => Q.Quantity.Min = value; }

        [Rep(650, AutoInclude = true, Width = 150)] public string Name { get => Q.Name; set => Q.Name = value; }

        [Rep(6274, AutoInclude = true, Width = 60)] public int Nested => Q.Quantity.Nested;

        public Part Part => Part.Wrap(Q.Part);

        [Rep(6272)] public int Priority { get => Q.Priority; set => Q.Priority = value; }

        [Rep(6273, AutoInclude = true, Width = 90)] public string RequiredQty => Q.PartQtyDisplayTxt;

        [Rep(6275)] public ERotationConstraint Rotate { get { return (ERotationConstraint)Q.Rotate; } set { Q.Rotate = (Flux.NestPart.ERotationConstraints)value; } }

        [Rep(EGTag.Size)] public Size2 Size => new Size2(Q.Part.Dwg.Size);

        [Rep(6276)] public EStatus Status => ToAPIStatus(Q.State);

		public int UID => Q.UID;

		[Rep(EGTag.Weight, AutoInclude = true, Width = 90)] public double Weight => Q.Part.Info.Weight;

		/// <summary>
		/// The unit label follows FX.DefaultUnit: kg for millimetres and lbs for any other unit.
		/// </summary>
		[Rep(1135)] internal string WeightUnitName => FX.DefaultUnit == Flux.EUnit.MM ? "kg" : "lbs";
		#endregion

		/// <summary>
		/// Lists the one-based positions of the owner's patterns that contain this part, separated
		/// by commas. For example, if patterns 0 and 2 contain it, the result is "1, 3"; if none
		/// do, it is an empty string.
		/// </summary>
		[Rep(6284, Width = 90)]
		public string LayoutNumbers
		{
			get
			{
				var bdr = new StringBuilder();
				for (var i = 0; i < Q.Owner.Patterns.Count; i++)
				{
					var pattern = Q.Owner.Patterns[i];

					if (pattern.Elements.Any(e => e.Part == Q))
					{
						if (bdr.Length > 0)
						{
							bdr.Append(", ");
						}

						bdr.Append(i + 1);
					}
				}
				return bdr.ToString();
			}
		}

		public bool Commonline {  get { return Q.Commonline; } set { Q.Commonline = value; } }

        /// <summary>
        /// Built on first access and cached in mPicture, with auxiliary rendering turned off.
        /// </summary>
        [Rep(666)]
		private PartDwgPicture Picture => mPicture ?? (mPicture = new PartDwgPicture(Q.Part) { RenderAuxiliary = false });

		/// <summary>
		/// Checks if the part is still valid, based on whether it's part drawing data still exists
		/// and is of the same material signature as one or more of the owning nest job's sheets.
		/// It will reload the original file that the part was loaded from, or a new file if given
		/// one in newFilePath. This is useful if the part geometry changes after having been imported.
		/// </summary>
		public EStatus ReloadPart(string newFilePath = null) => ToAPIStatus(Q.ReloadPart(newFilePath));

		/// <summary>
		/// Material, thickness and grade mismatches all map to MaterialMismatch, and PartOK maps to
		/// OK. Any state not listed falls back to BadNestData.
		/// </summary>
		private EStatus ToAPIStatus(Flux.NestPart.EStatus st)
		{
			switch (st)
			{
				case Flux.NestPart.EStatus.FileNotFound:
					return EStatus.FileNotFound;

				case Flux.NestPart.EStatus.CorruptFile:
					return EStatus.CorruptFile;

				case Flux.NestPart.EStatus.DrawingMissing:
					return EStatus.DrawingMissing;

				case Flux.NestPart.EStatus.OutlineMissing:
					return EStatus.OutlineMissing;

				case Flux.NestPart.EStatus.MaterialMismatch:
				case Flux.NestPart.EStatus.ThicknessMismatch:
				case Flux.NestPart.EStatus.GradeMismatch:
					return EStatus.MaterialMismatch;

				case Flux.NestPart.EStatus.PartOK:
					return EStatus.OK;

				default:
					return EStatus.BadNestData;
			}
		}
	}
}
