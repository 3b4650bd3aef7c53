using System.IO;
using System.Text.RegularExpressions;
using static Flux.LaserDBField.EFields;

namespace Flux
{
	/// <summary>
	/// One page of the conditions book, for one material and thickness. Conds holds both path (cut)
	/// and point (pierce) conditions, and the lookups below filter them by Kind and LaserOp.
	/// </summary>
	public class LaserDBPage : ISheafSite, IComparable<LaserDBPage>
	{
		public int Id;
		public LaserDBBook Owner;
		public string Material;
		public float Thickness;
		public Sheaf.ETreatment SurfaceTreatment;
		public Sheaf.EFilm Film;
		public EGasTypes GasType;
		public float FocalLength;
		/// <summary>
		/// Page name
		/// </summary>
		string mPageName;
		/// <summary>
		/// Remarks, the first few ones are actually used by the ShapeCutter
		/// </summary>
		public string Remarks;

		public string Lense;
		public ELaserProcessTypes ProcType;
		public ELaserProcessOptions ProcOptions;
		/// <summary>
		/// The relationship of cut conditions and geometric sizes/contour types
		/// </summary>
		public readonly List<LaserCondition> Conds = [];

		public float AccelerationLimit = float.MaxValue;

		/// <summary>
		/// The values inside the STAMM parameter table of an LTT.
		/// </summary>
		public string[] STAMMData;

		/// <summary>
		/// Cut conditions without vaporize/mark (that conflict with smaller geom sizes)
		/// </summary>
		LaserCondition[] _activeCutConds;

		#region SH
		Dictionary<SH, object> mSHDict;

		#endregion

		public LaserDBPage(int pageId, LaserDBBook owner, Material mat, float thickness, string pageName)
		{
			Id = pageId;
			Owner = owner;
			Material = mat.Name;
			Thickness = thickness;
			PageName = pageName;
		}

		private LaserDBPage()
		{
		}

		public bool IsFactoryPage => Id < LaserDBBook.UserPageIdStart;

		/// <summary>
		/// The Valdano item number as a string
		/// </summary>
		public string PageName
		{
			get => mPageName;
			private set
			{
				mPageName = value;
			}
		}


		/// <summary>
		/// The diameter of that mat's cut condition's nozzle, according to it's "nozzle no.": 
		/// </summary>
		public float NozzleDia
		{
			get
			{
				// A negative value means not yet worked out. The result is cached for the lifetime
				// of the page, so changing Lense later does not update it.
				if(_nozzleDia < 0)
				{
					// A blank lense, or machine id 97, always gives the 2 default.
					if(Owner.MacId.ToInt() == 97 || Lense.IsBlank())
					{
						_nozzleDia = 2;
					}
					else if(!float.TryParse(Lense, out _nozzleDia))
					{
						// A trailing number without a decimal point is read in tenths, and one
						// with a point is taken as is. For example "X15" gives 1.5 and "X1.5"
						// gives 1.5.
						Match fMatch = Regex.Match(Lense, @"\d+(\.\d+)?$");
						if(fMatch.Success)
						{
							var unitFactor = fMatch.Value.Contains('.') ? 1 : 10;
							_nozzleDia = (float)(double.Parse(fMatch.Value) / unitFactor);
						}
						else if(!TryGetNozzleDia(Lense, out _nozzleDia))
						{
							_nozzleDia = 2;
						}
					}
				}
				return _nozzleDia;
			}
		}
		float _nozzleDia = -1;

		
		static Dictionary<string, float> sNozzleDiaMap = null;

		/// <summary>
		/// Gets all the "Contour" type cut conditions, excluding Marking/Vaporizing) Usually: 3 Fine, Average and Rough
		/// </summary>
		public LaserCondition[] ActiveCutConds
		{
			get
			{
				// Built once and cached. Editing Conds afterwards leaves this array stale.
				if(_activeCutConds == null)
				{
					var list = new List<LaserCondition>(2);
					foreach(var cc in Conds.Where(a => a.Kind == LaserCondition.EKind.Path && ((ECut)a.LaserOp) == ECut.Cut))
					{
						// Neighbouring cut conditions whose GeomSize is within 0.1 are merged into
						// one entry. Only from the second entry on does a later duplicate replace
						// the stored one, so a duplicate of the first entry is dropped instead.
						if(list.Count == 0 || !list[list.Count - 1].GeomSize.EQ(cc.GeomSize, 0.1))
							list.Add(cc);
						else if(list.Count > 1)
							list[list.Count - 1] = cc;
					}
					_activeCutConds = list.ToArray();
				}
				return _activeCutConds;
			}
		}

		/// <summary>
		/// Whether laser page's values are to be displayed/evaluated in User/SI unit. Always "true" for non-Valdano Lasers.
		/// </summary>
		public bool IsInUserUnit
		{
			get
			{
				if(Owner.Machine.IsValdanoLaser)
				{
					// User pages, and pages without STAMM data, are always treated as being in
					// user units.
					if(STAMMData == null || !IsFactoryPage)
					{
						return true;
					}

					var index = LstLTTParameter.GetLTTParamIndex(2290);

					// Parameter 2290 set to "1" means user unit only when the default unit is
					// inch. For any other default unit the flag is inverted.
					var retValue = STAMMData[index] == "1";
					if(FX.DefaultUnit != EUnit.Inch)
					{
						retValue = !retValue;
					}

					return retValue;
				}
				return true;
			}
		}

		/// <summary>
		/// The default cut condition of a page.
		/// </summary>
		public LaserCondition StdCC => GetCCs(ECut.Cut).First();

		/// <summary>
		/// The std kerf width from thep age's Std CC.
		/// </summary>
		public float StdKerfWidth => StdCC.KerfWidth;

		/// <summary>
		/// Does the page contain a vaporize condition since it's only avail for sufficiently thiin sheets.
		/// </summary>
		public bool SupportsVaporization
		{
			get
			{
				return Conds.Any(a => a.Kind == LaserCondition.EKind.Path && ((ECut)a.LaserOp) == ECut.Vaporize);
			}
		}

		/// <summary>
		/// the Vaporize Condition of that page.
		/// </summary>
		public LaserCondition VaporizeCond
		{
			get
			{
				return Conds.FirstOrDefault(a => a.Kind == LaserCondition.EKind.Path && ((ECut)a.LaserOp) == ECut.Vaporize);
			}
		}

		/// <summary>
		/// all the cut condition names translated. This is a bit evil since the fixed names must be translated on the fly and the Condition name is reused.
		/// </summary>
		public string[] XLatedCutConditionNames
		{
			get
			{
				var retvals = new List<string>();
				foreach(var cond in Conds.Where(a => a.Kind == LaserCondition.EKind.Path))
				{
					var type = (ECut)cond.LaserOp;
					var name = cond.Name;
					if(type == ECut.Cut)
					{
						if(Enum.TryParse(name, true, out EValdanoContourSizes ccSize))
						{
							name = ccSize.XL();
						}
					}
					else
					{
						name = type.XL();
					}

					retvals.Add(name);
				}
				return retvals.ToArray();
			}
		}

		public LaserCondition ChooseCC(ECut op, Pline pline, Sheaf.EChooseCCBy ccBy)
		{
			var nop = (short)op;
			var ccs = Conds.Where(a => a.Kind == LaserCondition.EKind.Path && a.LaserOp == nop).ToArray();

			// With no matching condition, Vaporize falls back to Mark. Any other op falls back to
			// the first condition, which may be of another kind, and Conds must not be empty.
			if(ccs.Length == 0)
			{
				if(op == ECut.Vaporize)
				{
					return ChooseCC(ECut.Mark, pline, ccBy);
				}
				else
				{
					Debug.WarnOnce($"No laser condition for kind {op.XL()} in PageId{Id}");
					return Conds[0];
				}
			}
			else if(ccs.Length == 1)
			{
				return ccs[0];
			}

			// For cutting, the choice is made among the de-duplicated ActiveCutConds. The picks
			// below assume these are ordered from the largest GeomSize down.
			if(nop == (short)ECut.Cut)
				ccs = ActiveCutConds;

			if(ccBy == Sheaf.EChooseCCBy.Area)
			{
				var area = pline.Area;
				// Returns the first condition whose GeomSize the contour area exceeds. The 0.001
				// tolerance lets an area equal to GeomSize still match.
				var retval = ccs.FirstOrDefault(a => area > (a.GeomSize - 0.001));
				if(retval != null)
					return retval;
			}
			else
			{
				const double CCArcThirdFactor = 3.544907701;
				// bigCircle is the radius of a circle whose area is the first (largest) GeomSize.
				var bigCircle = Math.Sqrt(ccs[0].GeomSize / 3.14);
				var cc1 = 10.D2R();
				var arcFactor = CCArcThirdFactor - 1;
				var lengths = new List<double>(pline.Count / 2);
				for(int ix = 0, count = pline.Count; ix < count; ix++)
				{
					var seg = pline[ix];
					var len = seg.Length;
					if(seg.IsCurved)
					{
						if(seg.Radius > bigCircle + 0.001)
							len *= 1 + arcFactor * (1 - bigCircle / seg.Radius);
					}
					else len *= CCArcThirdFactor;
					// A new run starts at the first segment, at a turn sharper than 10 degrees, or
					// at a tight arc. Otherwise the length is added to the current run.
					if(ix == 0 || Math.Abs(pline.GetTurnAngle(ix)) > cc1 || (seg.IsCurved && seg.Radius < bigCircle + 0.001))
						lengths.Add(len);
					else
						lengths[lengths.Count - 1] += len;
				}
				var metric = ccBy == Sheaf.EChooseCCBy.Average ? lengths.Average() : lengths.Max();
				// 2*sqrt(GeomSize*PI) equals the circumference of a circle of area GeomSize. For
				// GeomSize 100 that is about 35.4.
				var cc = ccs.FirstOrDefault(a => metric > 2 * Math.Sqrt(a.GeomSize * Math.PI));
				if(cc != null)
					return cc;
			}
			// If nothing matched, the last condition is used, which is the one for the smallest
			// contours.
			return ccs.Last();
		}

		/// <summary>
		/// For sorting, figuring out default pages etc.
		/// </summary>
		public int CompareTo(LaserDBPage O)
		{
			var useCnt = GetUsageCount();
			var oUseCnt = O.GetUsageCount();

			// Higher usage sorts first.
			if(useCnt != oUseCnt)
				return oUseCnt - useCnt;

			if(IsInUserUnit != O.IsInUserUnit)
			{
				if(!IsInUserUnit)
				{
					return 1;
				}
				return -1;
			}

			if(!BA.Testing)
			{
				if(GasType != O.GasType)
					return (int)GasType - (int)O.GasType;
			}

			if(Owner.Machine.IsValdanoLaser && IsFactoryPage && O.IsFactoryPage)
			{
				// Factory Valdano page names must have at least 8 characters, because the 8th
				// character is compared.
				char a = this.PageName[7], b = O.PageName[7];
				if(a != b)
					return a - b;
			}
			return Id - O.Id;
		}

		/// <summary>
		/// Gets Laser cutting condition for the given id
		/// </summary>
		/// <param name="id">cond id</param>
		/// <returns>the condition if found</returns>
		public LaserCondition GetCC(int id)
		{
			var retVal = Conds.FirstOrDefault(a => a.Kind == LaserCondition.EKind.Path && a.Id == id);
			if(retVal == null)
			{
				Debug.WarnOnce($"CC #{id} missing");
				// Falls back to the first condition, so this never returns null unless Conds is
				// empty, in which case it throws.
				retVal = Conds[0];
			}
			return retVal;
		}

		/// <summary>
		/// Gets Laser cutting condition for the given layer.
		/// </summary>
		public LaserCondition GetCCByLayer(string layer)
		{
			return Conds.FirstOrDefault(a => a.Layer.EqualsIC(layer));
		}

		/// <summary>
		/// The UI color of that schnoste
		/// </summary>
		public Color32 GetCCUIColorFromId(int ccId)
		{
			LaserCondition cond = GetCC(ccId);
			if(cond != null)
				return GetCutConditionUIColor(cond);
			return CutColors[0];
		}

		public IEnumerable<LaserCondition> GetCCs(ECut type)
		{
			return Conds.Where(a => a.Kind == LaserCondition.EKind.Path && a.LaserOp == (short)type);
		}

		/// <summary>
		/// Gets a description of the page. Either name or database ID (eg databse page "Al4" not supported by Machine)
		/// </summary>
		public string GetDescription()
		{
			if(!string.IsNullOrWhiteSpace(PageName))
				return PageName;
			return $"[{Id}]";
		}

		/// <summary>
		/// Gets pierce line condition if there is one in the page. Otherwise the normal point condition for type
		/// </summary>
		public LaserCondition GetPC(EPierce type)
		{
			var itype = (short)type;
			// A field index of byte.MaxValue or more means the book has no pierce-line field.
			var hasPCField = Owner.GetPCFieldIndex(ValdanoPierceLine) < byte.MaxValue;
			var withPierceLine = Owner.Machine.Cut.PierceLine;
			LaserCondition bestFit = null;
			var prio = -1;
			foreach(var cc in Conds.Where(a => a.Kind == LaserCondition.EKind.Point))
			{
				// The score is 2 for a matching op plus 1 for a matching pierce-line flag. The
				// first condition with the highest score wins, and if no field exists the first op
				// match is returned at once.
				var m = 0;
				if(cc.LaserOp == itype)
				{
					if(!hasPCField)
						return cc;
					m += 2;
				}
				if(hasPCField && cc.WithPierceLine == withPierceLine)
					m++;
				if(m > prio)
				{
					bestFit = cc;
					prio = m;
				}
			}
			return bestFit;
		}

		public LaserCondition GetSlowerCC(LaserCondition cc)
		{
			if(cc.Kind != LaserCondition.EKind.Path)
				Debug.Suspicious();
			var laserOp = cc.LaserOp;

			var ccs = (laserOp != (short)ECut.Cut ? GetCCs((ECut)laserOp) : ActiveCutConds).OrderBy(a => a.Id);
			// Returns the next higher Id of the same op, or null when cc is already the last one.
			return ccs.FirstOrDefault(a => a.Id > cc.Id);
		}

		public int GetUsageCount()
		{
			if(Owner.LTTUsageDict.TryGetValue(this.PageName, out var useCnt))
				return useCnt;
			return 0;
		}

		public bool IsTinyContour(Pline pline)
		{
			if(pline.IsClosed)
			{
				const double bigArea = 100;
				if(pline.Area < bigArea)
				{
					// Only closed contours under 100 area are checked. They count as tiny when
					// they are below the smallest cut GeomSize. Min throws if the page has no cut
					// condition.
					var min = GetCCs(ECut.Cut).Min(x => x.GeomSize);
					return pline.Area < min - 0.001;
				}
			}
			return false;
		}

		public override string ToString()
		{
			var retval = $"{nameof(LaserDBPage)}({Id}): {Material}:{Thickness}";
			return retval + $"  {Conds.Count} conds";
		}

		public LaserDBPage Used()
		{
			Owner.Used(this);
			return this;
		}

		/// <summary>
		/// Creates a clone of this page's options  with the given material data.
		/// </summary>
		public LaserDBPage WithOptions(int id, LaserDBBook owner, string pageName, Material mat, float thickness, Sheaf.ETreatment treatment, Sheaf.EFilm film, EGasTypes gasType, ELaserProcessTypes procType, float flen, string lense, ELaserProcessOptions procOptions)
		{
			// The clone also carries over Conds and STAMMData from this page. Cached values, such as
			// the nozzle diameter and the active cut conditions, are worked out again.
			var newPage = (LaserDBPage)this.SafeClone();
			newPage.Id = id;
			newPage.PageName = pageName;
			newPage.Owner = owner;
			newPage.Material = mat.Name;
			newPage.Thickness = thickness;
			newPage.SurfaceTreatment = treatment;
			newPage.Film = film;
			newPage.GasType = gasType;
			newPage.ProcType = procType;
			newPage.FocalLength = flen;
			newPage.Lense = lense;
			newPage.ProcOptions = procOptions;
			return newPage;
		}

		/// <summary>
		/// <see cref="ISheafSite.SHDict"/>
		/// </summary>
		public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }

		[PostLoad()]
		void PostLoad()
		{
			for(int i = 0; i < (Conds.Count); i++)
			{
				if(string.IsNullOrWhiteSpace(Conds[i].Name))
				{
					// Unnamed conditions get a name from their 1-based position, for example "E1".
					Conds[i].Name = $"E{(i + 1)}";
				}
			}
		}

		public string SHName => SH.SheafPage.XL(PageName);
		public ISheafSite SHParent => Owner;



		/// <summary>
		/// The default UI color of a cut condition that is not defined by a pattern
		/// </summary>
		public static Color32 GetCutConditionUIColor(LaserCondition cc)
		{
			if(cc.Kind == LaserCondition.EKind.Path)
			{
				switch((ECut)cc.LaserOp)
				{
					case ECut.Vaporize: return VaporizeColor;
					case ECut.Mark: return MarkColor;
					case ECut.DotMark: return DotMarkColor;
				}
			}

			// Ids start at 1 and cycle through the five colours. For example Id 6 maps to the
			// first colour.
			return CutColors[(cc.Id - 1) % CutColors.Length];
		}

		static Color32[] CutColors = [
			new Color32(0xff008000), new Color32(0xffC00087), new Color32(0xffFF8787), new Color32(0xff800080), new Color32(0xff008080),
		];

		static Color32 VaporizeColor = new Color32(0xff8080B4);
		static Color32 MarkColor = new Color32(0xff800000);
		static Color32 DotMarkColor = new Color32(0xFFC08787);

		static bool TryGetNozzleDia(string lenseName, out float dia)
		{
			if(sNozzleDiaMap == null)
			{
				sNozzleDiaMap = [];
				var txt = BA.OpenRead("wad:core/laser/nozzletypes.txt").ReadAllLines();
				float diaValue = 0;
				foreach(var line in txt)
				{
					// Each line has the form name=diameter. Lines that do not split into exactly
					// two parts, or whose value does not parse, are skipped.
					var cols = line.Split('=');
					if(cols.Length == 2 && BA.TryParse(cols[1], out diaValue))
					{
						sNozzleDiaMap[cols[0]] = diaValue;
					}
				}
			}

			return sNozzleDiaMap.TryGetValue(lenseName, out dia);
		}
	}
}
