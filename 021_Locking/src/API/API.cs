/*
 * Turns the server's comma-separated text replies into Session, License and Feature objects.
 * Session.Parse reads one row. License.Parse walks a multi-line reply in a fixed order: the
 * license record, then a product table, then feature rows that Feature.Parse turns into objects
 * named after their product. Too few fields gives null, but bad numbers or dates can still throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Locking.API
{
	public class Session
	{
		public string ID { get; private set; }
		public DateTime StartTime { get; private set; }
		public string Address { get; private set; }
		public string Product { get; private set; }
		public string User { get; private set; }

		/// <summary>
		/// Fields are read by position as ID, start time, address, user, product; extra fields are
		/// ignored, and a time not in exactly this format makes ParseExact throw.
		/// </summary>
		public static Session Parse(string line)
		{
			if (line.IsBlank()) return null;
			var s = line.Split(',');
			if (s.IsNullOrEmpty() || s.Length < 5)
				return null;
			var t0 = DateTime.ParseExact(s[1], "yyyy-MM-dd HH:mm:ss", null);
			return new Session
			{
				ID = s[0],
				StartTime = t0,
				Address = s[2],
				User = s[3],
				Product = s[4]
			};
		}
	}

	public class License
	{
		public string Serial { get; private set; }
		public DateTime Expiry { get; private set; }
		public string User { get; private set; }
		public string Email { get; private set; }
		public bool Floating { get; private set; }
		public bool Leased { get; private set; }
		public string Product { get; private set; }
		public string ProductVersion { get; private set; }
		public string Status { get; private set; }
		public IEnumerable<Feature> Features { get; private set; }

		public static License Parse(string data)
		{
			var lines = data.ToLines();
			if (lines.IsNullOrEmpty()) return null;

			// Line index 2 holds the license record. Floating and Leased below are substring tests
			// on the same field, so both can be true at once.
			var s = lines[2].Split(',');
			if (s.IsNullOrEmpty() || s.Length < 5)
				return null;

			// "0" is the server's "no date": it gives DateTime.MinValue.
			DateTime.TryParseExact(s[1], "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var expiry);
			var floating = s[2].Contains("floating");
			var leased = s[2].Contains("leased");
			var lic = new License
			{
				Serial = s[0],
				Expiry = expiry,
				Floating = floating,
				Leased = leased,
				User = s[3],
				Email = s[4],
				Status = "OK"
			};
			// Product and version need at least 7 fields and Status needs at least 8; with fewer
			// fields Status stays "OK".
			if (s.Length > 6)
			{
				lic.Product = s[5];
				lic.ProductVersion = s[6];
			}
			if (s.Length > 7)
			{
				lic.Status = s[7];
			}

			var i = 6;
			var prodMap = new Dictionary<int, string>();
			// Maps a product id (0 when field 0 is not a number) to its name, and a repeated id
			// replaces the earlier name. The table ends at the first line with fewer than 3
			// fields.
			for (; i < lines.Length; i++)
			{
				s = lines[i].Split(',');
				if (s.Length < 3) break;
				int.TryParse(s[0], out var nid);
				prodMap[nid] = s[1];
			}
			// Feature rows start three lines past the line that ended the product table. A feature
			// whose ProductID is not in the map keeps a null Product.
			i += 3;
			var features = new List<Feature>();
			for (; i < lines.Length; i++)
			{
				var f = Feature.Parse(lines[i]);
				if (f == null) break;
				if (prodMap.TryGetValue(f.ProductID, out var prod))
					f.Product = prod;
				features.Add(f);
			}
			lic.Features = features;

			return lic;
		}
	}

	public class Feature
	{
		public string Name { get; private set; }
		public int ProductID { get; private set; }
		public int FeatureID { get; private set; }
		public string Product { get; internal set; }
		public int Seats { get; private set; }
		public int Used { get; private set; }
		public int Expiry { get; private set; }
		public UInt64 Caps { get; private set; }
		
		/// <summary>
		/// Expiry and Caps become 0 when missing or not numeric, but the id, product id, seat and
		/// used fields go through int.Parse and throw on bad text.
		/// </summary>
		public static Feature Parse(string line)
		{
			var s = line.Split(',');
			if (s.Length < 6)
				return null;

			var name = s[1];
			if (name.StartsWith("F_"))
				name = name.Replace("F_", "");

			int.TryParse(s[5], out var expiry);

			UInt64 caps = 0;
			if (s.Length > 6)
				UInt64.TryParse(s[6], out caps);

			return new Feature
			{
				FeatureID = int.Parse(s[0]),
				Name = name,
				ProductID = int.Parse(s[2]),
				Seats = int.Parse(s[3]),
				Used = int.Parse(s[4]),
				Expiry = expiry,
				Caps = caps
			};
		}
	}
}
