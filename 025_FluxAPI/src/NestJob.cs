using Flux;
using Sheaf.DataModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux.API
{
	public class NestJob
	{
		internal readonly Flux.NestJob Q;

		public static event EventHandler NestJobSaved;

		internal NestJob(Flux.NestJob job) { Q = job; }

		static NestJob()
		{
			// The static constructor subscribes once per process, on first use of this type, so
			// NestJobSaved fires only after NestJob has been touched.
			Hub.TriggerExternal += (sender, eventArgs) =>
			{
				switch (eventArgs)
				{
					case Flux.ETrigger.JobSaved:
						// The sender is cast to Flux.NestJob, so only that type may raise this
						// trigger; each handler gets a new wrapper, compared by Q through Equals.
						NestJobSaved?.Invoke(NestJob.Wrap((Flux.NestJob)sender), new EventArgs());
						return;
				}
			};
		}

		/// <summary>Wraps a Flux.NestJob as an API.NestJob.</summary>
		public static NestJob Wrap(Flux.NestJob job) => job == null ? null : new NestJob(job);

		/// <summary>Constructor</summary>
		public NestJob(string name, string materialName, double thickness, CutMachine machine, EFilm surfaceFilm, ETreatment surfaceTreatment)
		{
			Q = new Flux.NestJob(name, new Flux.CutConfig(materialName, thickness, machine.Q2, (Sheaf.EFilm)surfaceFilm, (Sheaf.ETreatment)surfaceTreatment));
		}

		/// <summary>Constructor</summary>
		public NestJob(string name, CutConfig config)
		{
			Q = new Flux.NestJob(name, config.Q);
		}

		public override string ToString() => Q.ToString();

		/// <summary>
		/// Two wrappers are equal when they wrap equal Flux jobs, since Wrap and Layouts-style
		/// getters create a new wrapper on every call.
		/// </summary>
		public override bool Equals(object obj) => (obj is NestJob) && (obj as NestJob).Q.Equals(Q);

		public override int GetHashCode() => Q.GetHashCode();

		internal NestJob(Part part) { Q = new Flux.NestJob(part.Q); }

        #region Properties
		[Rep(6283)] public string Author => FX.UserName;

		public CutConfig Config => CutConfig.Wrap(Q.Config);

		[Rep(6264)] public string FileName => Q.Filename;

		[Rep(EGTag.Film)] public EFilm Film { get => (EFilm)Q.Config.Film; set => Q.Config.Film = (Sheaf.EFilm)value; }

		[Rep(6211)] private LaserDBPage LaserPage { get => new LaserDBPage(Q.Config.LaserPage); set => Q.Config.LaserPage = value.Q; }

		/// <summary>
		/// SerialNo is one-based and follows the pattern order, so removing a layout renumbers
		/// every later one.
		/// </summary>
		[Rep(6284)] public Layout[] Layouts => Q.Patterns.Select((t, i) => new Layout(t.Layout) { SerialNo = i + 1 }).ToArray();

		public CutMachine Machine { get => CutMachine.Wrap(Q.Config.Machine); set => Q.Config.Machine = value.Q2; }

		[Rep(6194)] public string MachineName => Q.Config.Machine.Name;

		public Material Material => Material.Wrap(Q.Config.Material);

		[Rep(651)] public string MatlName { get => Q.Config.MaterialName; set => Q.Config.MaterialName = value; }

		[Rep(6263)] public string Name { get => Q.Name; set => Q.Name = value; }

		[Rep(6199)] public NestPart[] Parts => Q.Parts.Select(a => NestPart.Wrap(a)).ToArray();

		/// <summary>
		/// Each pattern counts its parts on one sheet times the number of sheets cut with it, e.g.
		/// 4 parts on a sheet with Qty 3 gives 12.
		/// </summary>
		[Rep(6278)] public int PartCount => Q.Patterns.Sum(a => a.PartsOnSheet * a.Qty);

		/// <summary>
		/// MachiningTime is taken as seconds per sheet and multiplied by the pattern quantity, e.g.
		/// 90 s times 2 sheets adds 3 minutes.
		/// </summary>
		[Rep(6245)] public TimeSpan RunTime => TimeSpan.FromSeconds(Q.Patterns.Sum(a => a.Layout.MachiningTime * a.Qty));

		public CutCAMSettings SettingsCAM => new CutCAMSettings(Config.Q.Settings);

		public LayoutSettings SettingsLayout => new LayoutSettings(new Flux.LayoutSettings(Config.Q));

		public NestSettings SettingsNesting => new NestSettings(Config.Q.SettingsNest);

		public NestSheet[] Sheets => Q.Sheets.Select(a => NestSheet.Wrap(a)).ToArray();

		[Rep(6279)] public int SheetCount => Q.Patterns.Sum(a => a.Qty);

		[Rep(EGTag.SurfaceTreatment)] public ETreatment SurfaceTreatment { get => (ETreatment)Q.Config.SurfaceTreatment; set => Q.Config.SurfaceTreatment = (Sheaf.ETreatment)value; }

		[Rep(EGTag.Thickness)] public double Thickness { get => Q.Config.Thickness; set => Q.Config.Thickness = value; }

		/// <summary>
		/// Usage and Wastage come from the same ratio and always add up to 100, e.g. a ratio of
		/// 0.25 gives 75 usage and 25 wastage.
		/// </summary>
		[Rep(6281)] public double Usage => (1.0 - Q.GetWastageRatio()) * 100.0;

		[Rep(6282)] public SheetUsage[] UsedSheets
		{
			get
			{
				// One entry per sheet definition, matched by reference; patterns whose sheet is
				// not in Sheets are not counted.
				var sheets = Q.Sheets.Select(a => new SheetUsage(a)).ToList();
				foreach (var pattern in Q.Patterns)
				{
					var usage = sheets.FirstOrDefault(a => a.Sheet == pattern.Sheet);
					if (usage != null)
					{
						usage.UsedCount += pattern.Qty;
					}
				}

				// Sheet definitions that no pattern uses are left out.
				return sheets.Where(a => a.UsedCount > 0).ToArray();
			}
		}

		[Rep(6280)] public double Wastage => Q.GetWastageRatio() * 100.0;

		[Rep(6335)]
		public string NCFilePath => Q.NCFilePath;

		[Rep(6336)]
		public string NCFileName => Path.GetFileName(Q.NCFilePath ?? "");

		[Rep(6352)]
		internal Sheaf.EVaporization Vaporize => Q.Config.SettingsLaserCAM.Vaporize;

		[Rep(927)]
		internal string UnitName => FX.DefaultUnit == Flux.EUnit.MM ? "mm" : "in.";

		[Rep(1135)]
		internal string WeightUnitName
		{
			get
			{
				if (FX.DefaultUnit != Flux.EUnit.MM)
				{
					return "lbs";
				}

				return "kg";
			}
		}
		#endregion

		/// <summary>
		/// Adds a part to the part definition list
		/// </summary>
		/// <param name="filePath">The path to a drawing file that contains outline geometry</param>
		/// <param name="minQty">The required minimum quantity</param>
		/// <param name="maxQty">The allowed maximum quantity</param>
		/// <param name="checkForDuplicate">If true, don't add a new part object if one already exists for this drawing</param>
		/// <returns>The API NestPart object for this particular part</returns>
		public (NestPart, bool) AddPart(string filePath, int minQty, int maxQty, bool checkForDuplicate)
		{
			// When the part already exists, its quantities are left as they are and the given
			// minQty and maxQty are ignored.
			var (part, existing) = Q.CheckAndAddPart(filePath, checkForDuplicate);

			if (!existing)
			{
				part.Quantity.Min = minQty;
				part.Quantity.Max = maxQty;
			}

			return (new NestPart(part), existing);
		}

		/// <summary>
		/// Adds a part to the part definition list
		/// </summary>
		/// <param name="part">The part that contains outline geometry</param>
		/// <param name="minQty">The required minimum quantity</param>
		/// <param name="maxQty">The allowed maximum quantity</param>
		/// <param name="checkForDuplicate">If true, don't add a new part object if one already exists for this part</param>
		/// <returns>The API NestPart object for this particular part</returns>
		public (NestPart, bool) AddPart(Part part, int minQty, int maxQty, bool checkForDuplicate)
		{
			var (othPart, existing) = Q.CheckAndAddPart(part.Q, checkForDuplicate);

			if (!existing)
			{
				othPart.Quantity.Min = minQty;
				othPart.Quantity.Max = maxQty;
			}

			return (new NestPart(othPart), existing);
		}

		[Obsolete("Use the overload that takes EAddNestPart flags")]
		public (NestPart nestPart, bool alreadyInJob) AddPart(string filePath, int minQty, int maxQty, int priority, NestPart.ERotationConstraint rotationConstraints, bool checkForDuplicate, bool ignoreMaterialMismatch)
		{
			var (part, existing) = Q.CheckAndAddPart(filePath, checkForDuplicate);

			if(!existing)
			{
				part.Quantity.Min = minQty;
				part.Quantity.Max = maxQty;
				part.Priority = priority;
				part.Rotate = (Flux.NestPart.ERotationConstraints)rotationConstraints;

				// Tooling is prepared only when the mismatch is not ignored; an ignored mismatch
				// skips PrepTooling.
				if (part.State == Flux.NestPart.EStatus.MaterialMismatch && ignoreMaterialMismatch)
				{
					part.IgnoreMaterialMismatch();
				}
				else
				{
					part.PrepTooling();
				}
			}

			return (new NestPart(part), existing);
		}

		[Flags]
		public enum EAddNestPart
		{
			CheckForDuplicates = 1,
			IgnoreMaterialMismatch = 2,
			CommonLineAllowed = 4
		}

		/// <summary>
		/// Same as the obsolete overload, with the three booleans folded into EAddNestPart flags;
		/// CommonLineAllowed sets Commonline on new parts only.
		/// </summary>
		public (NestPart nestPart, bool alreadyInJob) AddPart(string filePath, int minQty, int maxQty, int priority, NestPart.ERotationConstraint rotationConstraints, EAddNestPart nestingFlags)
		{
			var(part, existing) = Q.CheckAndAddPart(filePath, nestingFlags.HasFlag(EAddNestPart.CheckForDuplicates));

			if (!existing)
			{
				part.Quantity.Min = minQty;
				part.Quantity.Max = maxQty;
				part.Priority = priority;
				part.Rotate = (Flux.NestPart.ERotationConstraints)rotationConstraints;
				part.Commonline = nestingFlags.HasFlag(EAddNestPart.CommonLineAllowed);

				if (part.State == Flux.NestPart.EStatus.MaterialMismatch && nestingFlags.HasFlag(EAddNestPart.IgnoreMaterialMismatch))
				{
					part.IgnoreMaterialMismatch();
				}
				else
				{
					part.PrepTooling();
				}
			}

			return (new NestPart(part), existing);
		}

		/// <summary>Adds the outline of a drawing as a definition for a sheet. Returns the sheet object.</summary>
		/// <param name="dwg">A two-dimensional drawing object containing the contour(s) that should be used as the sheet outline.</param>
		/// <param name="margin">The sheet margin.</param>
		/// <param name="quantity">Available quantity.</param>
		/// <returns>NestSheet</returns>
		public NestSheet AddSheet(Drawing2 dwg, Margin2 margin, int quantity)
		{
			var qsheet = new Flux.NestSheet() { Margin = margin.Q, Qty = quantity };

			// Returns null and adds nothing when the drawing gives no usable sheet contour.
			if (!qsheet.ImportSheetContours(dwg.Q)) 
				return null;

			Q.Sheets.Add(qsheet);

			return new NestSheet(qsheet);
		}

		public NestSheet AddSheetSize(Size2 size, int quantity)
			=> AddSheetSize(size, new Margin2(Q.Config.Settings.QNest.SheetMargin), quantity);

		/// <summary>Adds a sheet (in the form of a rectangle) as a definition for a sheet.</summary>
		/// <param name="size">The sheet dimensions.</param>
		/// <param name="margin">The sheet margin.</param>
		/// <param name="quantity">Available quantity.</param>
		/// <returns>NestSheet</returns>
		public NestSheet AddSheetSize(Size2 size, Margin2 margin, int quantity)
		{
			var qsheet = new Flux.NestSheet() { Size = size.Q, Margin = margin.Q, Qty = quantity };

			Q.Sheets.Add(qsheet);

			return new NestSheet(qsheet);
		}


		public void DoNesting(Action<double> progressCallback)
		{
			Func<Flux.NestJob.EProgress, double, bool> cb = null;

			if (progressCallback != null)
			{
				// The callback returns false on every step; the progress stage is dropped and only
				// the value is passed on.
				cb = (a, b) =>
				{
					progressCallback(b);

					return false;
				};
			}

			Q.DoNesting(true, cb);
		}

		/// <summary>
		/// Loads a NestJob from a FX file into a new NestJob object
		/// </summary>
		public static NestJob LoadFX(string file) => Wrap(Flux.NestJob.LoadFX(file, false));

		/// <summary>
		/// Removes all layout objects from this job
		/// </summary>
		public void RemoveAllLayouts()
		{
			Q.Patterns.Clear();
		}

		/// <summary>
		/// Remove a specific layout object
		/// </summary>
		public void RemoveLayout(Layout lay)
		{
			for (int l = 0; l < Q.Patterns.Count; l++)
			{
				// Only the first pattern holding this layout is removed.
				if (Q.Patterns[l].Layout == lay.Q)
				{
					Q.Patterns.RemoveAt(l);
					break;
				}
			}
		}

		/// <summary>
		/// Remove layout object from the job at the given zero-based index
		/// </summary>
		public void RemoveLayoutAt(int index)
		{
			// An index out of range is ignored without error.
			if(index.Between(0, Q.Patterns.Count - 1))
			{
				Q.Patterns.RemoveAt(index);
			}
		}

		public void RemovePart(NestPart part, bool deleteLayouts)
		{
			var qpart = part.Q;

			// remove any inserts of the part from the job
			for (var i = Q.Patterns.Count - 1; i >= 0; i--)
			{
				var pat = Q.Patterns[i];

				if (pat.Elements.Any(a => a.Part == qpart))
				{
					if (deleteLayouts)
					{
						Q.Patterns.RemoveAt(i);
					}
					else
					{
						// Keeps the layout but takes this part out of it, so the layout may hold
						// fewer parts afterwards.
						pat.RemoveParts(new HashSet<Flux.NestPart>() { qpart });
					}
				}
			}

			// remove the part from the job
			for (var i = 0; i < Q.Parts.Count; i++)
			{
				if (Q.Parts[i] == qpart)
				{
					Q.RemovePart(i);
					break;
				}
			}
		}

		/// <summary>
		/// Remove sheet definition from job
		/// </summary>
		public void RemoveSheet(NestSheet sheet)
		{
			var qsheet = sheet.Q;

			// first, remove any sheet instances that rely on this sheet, including its associated layout
			for (var i = 0; i < Q.Sheets.Count; i++)
			{ 
				if (Q.Sheets[i] == qsheet)
				{
					// Layouts on this sheet are removed before the sheet itself so no pattern is
					// left pointing to a missing sheet.
					Q.Patterns.RemoveIf(a => a.Sheet == qsheet);
					Q.Sheets.RemoveAt(i);
					break;
				}
			}
		}

		/// <summary>
		/// Save to Flux file.
		/// </summary>
		public void SaveFX(string file, ESaveFX flags)
		{
			// The file name is set first because SaveFX takes no path and writes to Q.Filename.
			Q.Filename = file;
			Q.SaveFX((Flux.ESaveFX)flags);
		}

		public class SheetUsage
		{
			internal readonly Flux.NestSheet Sheet;

			internal SheetUsage(Flux.NestSheet sheet) { Sheet = sheet; }

			[Rep(EGTag.Size, AutoInclude = true, Width = 150)]
			public Size2 Size => new Size2(Sheet.Size);

			[Rep(6278, AutoInclude = true, Width = 60)]
			public int UsedCount { get; internal set; }
		}
	}
}
