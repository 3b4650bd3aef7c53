/*
 * Holds one sensor disk pair with per-punch ranges of tensile strength, thickness and angle, plus
 * an optional table of flange lengths by bend angle. After loading, PostLoad trims order numbers
 * from the names and, when the loaded data carries a "Punch" entry, rebuilds every Range with that
 * punch name and number. CheckThicknessAndAngle picks a range through GetRange and tests the
 * part's thickness and bend angle against it. Disks and punch labels are looked up lazily, through
 * Owner for the disks, and cached on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public class BSensorPair : IComparable<BSensorPair>
{
	/// <summary>
	/// Orders by angle, then by length; GetFlange reads Flanges as if they were in ascending angle
	/// order.
	/// </summary>
	public readonly struct FlangeLen : IComparable<FlangeLen>
	{
		public readonly float Angle;
		public readonly float Length;

		public FlangeLen(float angle, float length)
		{
			Angle = angle;
			Length = length;
		}
		public int CompareTo(FlangeLen other)
		{
			int i = Angle.CompareTo(other.Angle);
			if (i == 0)
				i = Length.CompareTo(other.Length);
			return i;
		}
	}


	public BToolLibrary Owner;
	public string Name;
	public string Disk1;
	public string Disk2;
	public short WzgArt;

	Dictionary<BTool, string> _punchBNC;

	/// <summary>
	/// Punch and PunchNo are readonly, so BSensorPair.PostLoad replaces whole Range objects instead
	/// of changing them; thickness and angle sit in private fields so the loader's PostLoad can set
	/// them.
	/// </summary>
	public class Range : IComparable<Range>
	{
		public readonly float Tensile;
		DRange mThickness;
		public readonly string Punch;
		public readonly int PunchNo;
		DRange mAngle;
		

		/// <summary>
		/// Both ranges are empty, so CheckThicknessAndAngle flags neither thickness nor angle when
		/// a pair has no ranges.
		/// </summary>
		public static Range Empty = new Range(0, DRange.Empty, DRange.Empty, "", 0);

		public Range(float tensile, DRange thick, DRange angle, string punch, int punchNo)
		{
			Tensile = tensile;
			mThickness = thick;
			mAngle = angle;
			Punch = punch;
			PunchNo = punchNo;
		}
		private Range()
		{
		}
		public override string ToString()
		{
			return $"{Punch} {PunchNo} / {Tensile} MPa / {Thickness} mm";
		}
		/// <summary>
		/// Sorts by punch name, punch number, tensile strength, then the thickness bounds and the
		/// angle bounds.
		/// </summary>
		public int CompareTo(Range other)
		{
			int i = Punch.CompareTo(other.Punch);
			if (i != 0)
				return i;
			i = PunchNo.CompareTo(other.PunchNo);
			if (i != 0)
				return i;
			i = Tensile.CompareTo(other.Tensile);
			if (i != 0)
				return i;
			i = Thickness.Min.CompareTo(other.Thickness.Min);
			if (i != 0)
				return i;
			i = Thickness.Max.CompareTo(other.Thickness.Max);
			if (i != 0)
				return i;
			i = Angle.Min.CompareTo(other.Angle.Min);
			if (i != 0)
				return i;
			i = Angle.Max.CompareTo(other.Angle.Max);
			return i;
		}
		[PostLoad]
		void PostLoad(Dictionary<string, object> dict)
		{
			float Get(string s)
			{
				return BA.Convert<float>(dict[s]);
			}
			if (dict != null)
			{
				try
				{
					mThickness = new DRange(Get("MinThick"), Get("MaxThick"));
					mAngle = new DRange(Get("MinAngle"), Get("MaxAngle"));
				}
				catch { }
			}
		}

		public DRange Thickness => mThickness;
		public DRange Angle => mAngle;
	}
	public Range[] Ranges;

	public static readonly BSensorPair[] Empty = [];

	/// <summary>
	/// WzgArt 26 sorts as 1; every other value sorts as 2.
	/// </summary>
	public int SortCode => WzgArt switch
	{
		26 => 1,
		_ => 2
	};

	/// <summary>
	/// Orders by WzgArt, then Name, Disk1 and Disk2.
	/// </summary>
	public int CompareTo(BSensorPair other)
	{
		int i = WzgArt.CompareTo(other.WzgArt);
		if (i != 0)
			return i;
		i = Name.CompareTo(other.Name);
		if (i != 0)
			return i;
		i = Disk1.CompareTo(other.Disk1);
		if (i != 0)
			return i;
		return Disk2.CompareTo(other.Disk2);
	}
	public override string ToString()
	{
		return Name ?? "";
	}
	public ( Range Range, bool WrongThickness, bool WrongAngle ) CheckThicknessAndAngle(BendOp op)
	{
		var part = op.Owner.Owner;
		var range = GetRange(part.Info.Material);
		// An empty thickness range turns the check off; otherwise the part thickness must lie in
		// the range widened by InflatedL(0.001).
		bool wrongThickness = !range.Thickness.IsEmpty && !range.Thickness.InflatedL(0.001).Contains(part.Thickness);
		var degs = op.IntAngle.R2D();
		bool wrongAngle = !range.Angle.IsEmpty && !range.Angle.InflatedL(0.001).Contains(degs);
		return ( range, wrongThickness, wrongAngle );
	}
	/// <summary>
	/// Labels are cached per punch. If no range names the punch, the first range is used, so Ranges
	/// must not be empty.
	/// </summary>
	public string GetPunchBNC(BTool punch)
	{
		if (_punchBNC == null)
			_punchBNC = [];
		if (!_punchBNC.TryGetValue(punch, out var s))
		{
			var range = Ranges.FirstOrDefault(a => a.Punch == punch.Name) ?? Ranges[0];
			
			// The punch number is only appended for /WL disks.
			s = range.Punch;
			if (Disk1.Contains("/WL"))
				s += " " + range.PunchNo;
			_punchBNC[punch] = s;
		}
		return s;
	}

	public string NiceName
	{
		// Examples: "ABC 12" gives "ABC", "ABC X" stays as it is, and "12-ABC" gives "ABC". Name
		// must not be empty.
		get
		{
			// Names starting with a digit drop their number prefix,
			// other names drop a trailing number.
			if (!char.IsDigit(Name[0]))
			{
				int ix1 = Name.IndexOf(' ');
				if (ix1 != -1 && int.TryParse(Name[(ix1+1)..], out var _))
					return Name[..ix1];
			}
			else
			{
				int ix2 = Name.IndexOf('-');
				if (ix2 != -1)
					return Name[(ix2 +1) ..];
			}
			return Name;
		}
	}
	BSensorDisk[] _disks;
	public BSensorDisk[] Disks
	{
		// A disk name that matches nothing falls back to the library's first disk, so
		// Owner.SensorDisks needs at least one entry.
		get
		{
			if (_disks == null)
			{
				_disks = new BSensorDisk[2];
				_disks[0] = Owner.SensorDisks.FirstOrDefault(a => a.Name == Disk1);
				_disks[1] = Owner.SensorDisks.FirstOrDefault(a => a.Name == Disk2);
				// !! every bsp must have disks
				for (int i = 0; i < 2; i++)
				{
					ref var a = ref _disks[i];
					if (a == null)
						a = Owner.SensorDisks[0];
				}
			}
			return _disks;
		}
	}
	public FlangeLen[] Flanges;

	public void AddFlangeLen(FlangeLen flen)
	{
		// An entry with length 1 is dropped.
		if (flen.Length.EQ(1)) return; // default at init
		if (Flanges == null)
			Flanges = [flen];
		else
		{
			// Copy-on-write, BSensorPair instances are shared.
			Array.Resize(ref Flanges, Flanges.Length + 1);
			Flanges[^1] = flen;
		}
	}
	[AuInclude]
	string SFlanges
	{
		get
		{
			if (Flanges == null || Flanges.Length == 0)
				return null;
			return string.Join(",", Flanges.Select(a => $"{a.Angle}={a.Length}"));
		}
		set
		{
			if (value != null)
			{
				var nxf = new List<FlangeLen>(); 
				var nxs = value.Split(',');
				foreach (var a in nxs)
				{
					var ix = a.IndexOf('=');
					if (ix != -1)
					{
						nxf.Add(new FlangeLen(a[..ix].ToFloat(), a[(ix + 1)..].ToFloat()));
					}
				}
				Flanges = nxf.ToArray();
			}
			else
				Flanges = [];
		}
	}
	/// <summary>
	/// Example: with ranges at 400 and 500 MPa, a material of 430 MPa gets the 400 range, since 30
	/// is less than 70.
	/// </summary>
	public Range GetRange(Material material)
	{
		if (Ranges.Length == 0)
			return Range.Empty;
		// minby -> first
		// This picks the range with the matching tensil str closest to what is required 
		return Ranges.MinBy(a => Math.Abs(a.Tensile-material.Tensile));
	}
	/// <summary>
	/// Angles at or below the first entry, or at or above the last entry, return that entry's
	/// length; for example, 150 with a last angle of 120 returns the last length. Flanges must be
	/// non-null and non-empty.
	/// </summary>
	public double GetFlange(double angleD)
	{
		var n =Flanges.Length-1;
		if (angleD <= Flanges[0].Angle)
			return Flanges[0].Length;
		if (angleD >= Flanges[n].Angle)
			return Flanges[n].Length;
		// Scanning down from the second-to-last entry finds the highest angle not above angleD.
		// LieOn and Along then map angleD's position between that angle and the next onto the two
		// lengths.
		for (int i = n - 1; i >= 0; i--)
		{
			double i_a = Flanges[i].Angle;
			if (angleD >= i_a)
			{
				var dif = angleD.LieOn(i_a, Flanges[i + 1].Angle);
				return dif.Along(Flanges[i].Length, Flanges[i + 1].Length);
			}
		}
		return Flanges[0].Length;
	}
	
	[PostLoad]
	void PostLoad(Dictionary<string, object> dict)
	{
		Name = BTool.TrimOrderNo(Name);
		Disk1 = BTool.TrimOrderNo(Disk1);
		Disk2 = BTool.TrimOrderNo(Disk2);
		if (dict != null && dict.ContainsKey("Punch"))
		{
			var punch = dict["Punch"].ToString();
			// TrimOrderNo also returns the trimmed number, and this becomes PunchNo for every
			// range.
			punch = BTool.TrimOrderNo(punch, out var punchNo);
			if (Ranges != null)
				for (int i = 0; i < Ranges.Length; i++)
				{
					var a = Ranges[i];
					Ranges[i] = new Range(a.Tensile, a.Thickness, a.Angle, punch, punchNo);
				}
		}
	}
}
