using System;
using System.Globalization;
using System.Linq;

namespace Valdano.SemanticVersioning
{
	/// <summary>
	/// A package version: numeric parts (at least major.minor.patch, up to four), an optional
	/// pre-release tag after '-' and optional build metadata after '+'. Versions compare by the
	/// numeric parts, then a version with a pre-release tag sorts before the same version
	/// without one; build metadata is ignored in comparisons.
	/// </summary>
	public sealed class TcSemanticVersion : IComparable<TcSemanticVersion>, IComparable, IEquatable<TcSemanticVersion>
	{
		private readonly int[] parts;

		public TcSemanticVersion(Version version)
			: this(ToParts(version), null, null)
		{
		}

		private TcSemanticVersion(int[] parts, string preRelease, string build)
		{
			this.parts = parts;
			PreRelease = string.IsNullOrEmpty(preRelease) ? null : preRelease;
			Build = string.IsNullOrEmpty(build) ? null : build;
		}

		/// <summary>True when the version was written with four numbers, like System.Version.</summary>
		public bool WasSystemVersion => parts.Length == 4;

		public int Major => parts[0];
		public int Minor => parts[1];
		public int Patch => parts[2];
		public string PreRelease { get; }
		public string Build { get; }

		/// <summary>The version as text, e.g. "1.2.3-beta+7".</summary>
		public string SemVersion => ToString();

		private static int[] ToParts(Version version)
		{
			if (version == null)
				throw new ArgumentNullException(nameof(version));
			var list = new[] { version.Major, version.Minor, Math.Max(version.Build, 0) };
			return version.Revision > 0 ? list.Concat(new[] { version.Revision }).ToArray() : list;
		}

		/// <summary>
		/// Parses "1.2.3", "1.2.3-rc.1+build". Strict parsing demands exactly three numeric parts;
		/// otherwise one to four parts are taken and the missing ones are 0.
		/// </summary>
		public static TcSemanticVersion Parse(string version, bool strict)
		{
			if (!TryParse(version, strict, out var result))
				throw new FormatException(string.Format("'{0}' is not a valid version", version));
			return result;
		}

		public static TcSemanticVersion Parse(string version)
		{
			return Parse(version, false);
		}

		public static bool TryParse(string version, bool strict, out TcSemanticVersion result)
		{
			result = null;
			if (string.IsNullOrWhiteSpace(version))
				return false;

			var text = version.Trim();
			string build = null;
			var plus = text.IndexOf('+');
			if (plus >= 0)
			{
				build = text.Substring(plus + 1);
				text = text.Substring(0, plus);
			}

			string preRelease = null;
			var dash = text.IndexOf('-');
			if (dash >= 0)
			{
				preRelease = text.Substring(dash + 1);
				text = text.Substring(0, dash);
			}

			var numbers = text.Split('.');
			if (numbers.Length < 1 || numbers.Length > 4 || (strict && numbers.Length != 3))
				return false;

			var parsed = new int[Math.Max(3, numbers.Length)];
			for (var i = 0; i < numbers.Length; i++)
			{
				if (!int.TryParse(numbers[i], NumberStyles.None, CultureInfo.InvariantCulture, out parsed[i]))
					return false;
			}

			result = new TcSemanticVersion(parsed, preRelease, build);
			return true;
		}

		public int CompareTo(TcSemanticVersion other)
		{
			if (other is null)
				return 1;

			var length = Math.Max(parts.Length, other.parts.Length);
			for (var i = 0; i < length; i++)
			{
				var a = i < parts.Length ? parts[i] : 0;
				var b = i < other.parts.Length ? other.parts[i] : 0;
				if (a != b)
					return a.CompareTo(b);
			}

			if (PreRelease == null)
				return other.PreRelease == null ? 0 : 1;
			if (other.PreRelease == null)
				return -1;
			return ComparePreRelease(PreRelease, other.PreRelease);
		}

		private static int ComparePreRelease(string a, string b)
		{
			var x = a.Split('.');
			var y = b.Split('.');
			for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
			{
				var xNumeric = int.TryParse(x[i], out var xn);
				var yNumeric = int.TryParse(y[i], out var yn);
				int result;
				if (xNumeric && yNumeric)
					result = xn.CompareTo(yn);
				else if (xNumeric)
					result = -1;
				else if (yNumeric)
					result = 1;
				else
					result = string.CompareOrdinal(x[i], y[i]);
				if (result != 0)
					return result;
			}
			return x.Length.CompareTo(y.Length);
		}

		int IComparable.CompareTo(object obj)
		{
			return CompareTo(obj as TcSemanticVersion);
		}

		public bool IsEqualTo(TcSemanticVersion other)
		{
			return CompareTo(other) == 0;
		}

		public bool IsLessThanOrEqualTo(TcSemanticVersion other)
		{
			return CompareTo(other) <= 0;
		}

		public bool Equals(TcSemanticVersion other)
		{
			return !(other is null) && CompareTo(other) == 0;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TcSemanticVersion);
		}

		public override int GetHashCode()
		{
			var hash = PreRelease?.GetHashCode() ?? 0;
			var length = parts.Length;
			while (length > 3 && parts[length - 1] == 0)
				length--;
			for (var i = 0; i < length; i++)
				hash = hash * 31 + parts[i];
			return hash;
		}

		public static bool operator <(TcSemanticVersion a, TcSemanticVersion b) => Compare(a, b) < 0;
		public static bool operator >(TcSemanticVersion a, TcSemanticVersion b) => Compare(a, b) > 0;
		public static bool operator <=(TcSemanticVersion a, TcSemanticVersion b) => Compare(a, b) <= 0;
		public static bool operator >=(TcSemanticVersion a, TcSemanticVersion b) => Compare(a, b) >= 0;

		private static int Compare(TcSemanticVersion a, TcSemanticVersion b)
		{
			if (a is null)
				return b is null ? 0 : -1;
			return a.CompareTo(b);
		}

		public static explicit operator Version(TcSemanticVersion version)
		{
			return new Version(version.parts[0], version.parts[1], version.parts[2], version.parts.Length > 3 ? version.parts[3] : 0);
		}

		public string ToString(IFormatProvider provider) => ToString();

		public override string ToString()
		{
			var text = string.Join(".", parts.Select(p => p.ToString(CultureInfo.InvariantCulture)).ToArray());
			if (PreRelease != null)
				text += "-" + PreRelease;
			if (Build != null)
				text += "+" + Build;
			return text;
		}
	}
}
