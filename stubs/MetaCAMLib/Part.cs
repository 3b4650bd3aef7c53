// Stand-in for a MetaCAM part document: its entities (polylines of straight segments, texts),
// bend lines, placed punch tools and properties, kept as plain state. The stand-in's own part
// file is INI-style text:
//   [Part]  Machine, Material, Thickness, Tooled, Sequenced, CAMProps, NumN=<numeric prop N>, StrN=<string prop N>
//   [Entity]  Type=Pline|Text, Layer, Seg=x1,y1,x2,y2 (one per segment), Text, X, Y
//   [Bend]  StartX, StartY, EndX, EndY, Angle, Direction, InnerRadius
//   [Tool]  Name, Angle, X, Y, Pattern, PatternAngle, CountX, CountY, PitchX, PitchY, Rotation
// SaveAs to a ".bends" file writes the bend list ([Header] BendCount, [Bend n] ...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MetaCAMLib
{
	public class McEntity : IaEntity
	{
		public string layername { get; set; } = "0";
		internal virtual int Type => 0;
		internal virtual IEnumerable<double[]> Points => Enumerable.Empty<double[]>();
		internal virtual void Transform(Func<double, double, double[]> f) { }
	}

	public class McPline : McEntity, IaPline
	{
		/// <summary>Segments as {startX, startY, endX, endY}.</summary>
		internal readonly List<double[]> Segs = new List<double[]>();
		internal override int Type => (int)MCtEntityType.mcPlineType;
		internal override IEnumerable<double[]> Points => Segs.SelectMany(s => new[] { new[] { s[0], s[1] }, new[] { s[2], s[3] } });
		public int GetSegCount() => Segs.Count;
		public double GetSegProp(int seg, int prop) => Segs[seg][prop];
		internal override void Transform(Func<double, double, double[]> f)
		{
			for (int i = 0; i < Segs.Count; i++)
			{
				var a = f(Segs[i][0], Segs[i][1]);
				var b = f(Segs[i][2], Segs[i][3]);
				Segs[i] = new[] { a[0], a[1], b[0], b[1] };
			}
		}
		internal bool Closed => Segs.Count > 2 && Segs[0][0] == Segs[Segs.Count - 1][2] && Segs[0][1] == Segs[Segs.Count - 1][3];
		/// <summary>Shoelace area of the closed segment chain.</summary>
		internal double Area => Math.Abs(Segs.Sum(s => s[0] * s[3] - s[2] * s[1]) / 2);
	}

	public class McTextEntity : McEntity, IaTextEntity
	{
		public string text { get; set; } = "";
		public double x { get; set; }
		public double y { get; set; }
		internal override int Type => (int)SEG_TYPE.SEG_TYPE_TEXT;
		internal override IEnumerable<double[]> Points => new[] { new[] { x, y } };
		internal override void Transform(Func<double, double, double[]> f) { var p = f(x, y); x = p[0]; y = p[1]; }
	}

	internal class Bend
	{
		public double StartX, StartY, EndX, EndY, Angle, InnerRadius;
		public int Direction;
	}

	internal class Hit
	{
		public string Name;
		public double Angle, X, Y, PatternAngle, PitchX, PitchY, Rotation;
		public int Pattern, CountX = 1, CountY = 1;
	}

	public class McPart : IaPart
	{
		readonly MetaCAM mHost;
		string mFile;
		string mName = "";
		internal readonly List<McEntity> Entities = new List<McEntity>();
		internal readonly List<Bend> Bends = new List<Bend>();
		internal readonly List<Hit> Hits = new List<Hit>();
		readonly Dictionary<int, double> mNum = new Dictionary<int, double>();
		readonly Dictionary<int, string> mStr = new Dictionary<int, string>();
		readonly HashSet<string> mLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0" };
		internal bool Tooled, Sequenced;
		string mCAMProps = "";

		internal McPart(MetaCAM host) { mHost = host; }

		public int Machine { get; set; }
		public string Material { get; set; } = "";
		public double thickness { get; set; }
		/// <summary>The shown pane (1 = tooling).</summary>
		public int Pane { get; set; }

		internal string Name => mFile != null ? Path.GetFileNameWithoutExtension(mFile) : mName;

		double[] Bound()
		{
			var pts = Entities.SelectMany(e => e.Points).ToList();
			if (pts.Count == 0)
				return new double[4];
			return new[] { pts.Min(p => p[0]), pts.Min(p => p[1]), pts.Max(p => p[0]), pts.Max(p => p[1]) };
		}

		/// <summary>11: size in X, 12: size in Y, 30: bend lines that carry a placed tool; others as stored.</summary>
		public double GetNumericProp(int prop)
		{
			var b = Bound();
			switch (prop)
			{
				case (int)propIndex.PART_W: return b[2] - b[0];
				case 12: return b[3] - b[1];
				case (int)propIndex.PART_BENDLINES:
					return Bends.Count(bd => Hits.Any(h => Math.Abs(h.X - bd.StartX) < 1e-6 && Math.Abs(h.X - bd.EndX) < 1e-6));
			}
			return mNum.TryGetValue(prop, out var v) ? v : 0;
		}

		/// <summary>1: file name without extension; others as stored.</summary>
		public string GetStringProp(int prop)
		{
			if (prop == (int)IE_PART_STRING.IE_PART_FILENAME_NOEXT)
				return Name;
			return mStr.TryGetValue(prop, out var s) ? s : "";
		}

		/// <summary>
		/// Used tools are the placed tools grouped by name and angle. Tool -1 gives their count; per tool:
		/// 1 station, 4 angle, 10 hits, 17 name, 502 tool id, 11000 shape, 11001 shape parameters.
		/// </summary>
		public string GetUsedToolProp(int tool, int prop) => UsedToolProp(Hits, tool, prop);

		internal static string UsedToolProp(IEnumerable<Hit> hits, int tool, int prop)
		{
			var used = hits.GroupBy(h => (h.Name, h.Angle)).ToList();
			if (tool < 0)
				return used.Count.ToString(CultureInfo.InvariantCulture);
			var g = used[tool];
			switch (prop)
			{
				case 1: return (tool + 1).ToString(CultureInfo.InvariantCulture);
				case 4: return g.Key.Angle.ToString(CultureInfo.InvariantCulture);
				case 10: return g.Sum(h => h.CountX * h.CountY).ToString(CultureInfo.InvariantCulture);
				case 17: return g.Key.Name;
				case 502:
					using (var md5 = MD5.Create())
						return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(g.Key.Name ?? ""))).ToString();
				case 11000: return "";
				case 11001: return "0";
			}
			return "";
		}

		public int GetEntityCount() => Entities.Count;
		public int GetEntityType(int index) => Entities[index].Type;
		public dynamic GetEntity(int index) => Entities[index];
		public dynamic GetTextEntity(int index) => Entities[index] as McTextEntity;
		public dynamic GetPline(int index) => Entities[index] as McPline;

		public int PlaceTool(string toolName, double angle, int patternType, double x, double y, double patternAngle, int countX, int countY, double pitchX, double pitchY, double rotation)
		{
			Hits.Add(new Hit { Name = toolName, Angle = angle, Pattern = patternType, X = x, Y = y, PatternAngle = patternAngle, CountX = Math.Max(1, countX), CountY = Math.Max(1, countY), PitchX = pitchX, PitchY = pitchY, Rotation = rotation });
			return Hits.Count - 1;
		}

		/// <summary>Turns patterned tools (of the named tool, or all for "") into single hits.</summary>
		public void ExplodePunchTooling(string toolName, int flags)
		{
			foreach (var h in Hits.Where(h => (string.IsNullOrEmpty(toolName) || h.Name == toolName) && h.CountX * h.CountY > 1).ToList())
			{
				var i = Hits.IndexOf(h);
				Hits.RemoveAt(i);
				for (int cy = h.CountY - 1; cy >= 0; cy--)
					for (int cx = h.CountX - 1; cx >= 0; cx--)
						Hits.Insert(i, new Hit { Name = h.Name, Angle = h.Angle, X = h.X + cx * h.PitchX, Y = h.Y + cy * h.PitchY, Rotation = h.Rotation });
			}
		}

		public void AutoTool() => Tooled = true;
		public void DoSequencing(int mode) => Sequenced = true;
		public void CreateLayer(string name, int color, int lineType, int width, int flags) => mLayers.Add(name);
		public void UseCAMProps(string name) => mCAMProps = name;
		public void ZoomExtents() { }

		/// <summary>Adds the text on the current layer; 2 when the size is not positive, 4 when the point lies outside the part.</summary>
		public int EngraveText(string text, double height, string font, double x, double y, double angle, int alignment, int flags)
		{
			if (height <= 0)
				return 2;
			var b = Bound();
			if (x < b[0] || x > b[2] || y < b[1] || y > b[3])
				return 4;
			Entities.Add(new McTextEntity { text = text, x = x, y = y, layername = "ENGRAVE" });
			return 0;
		}

		/// <summary>Writes one line per hit: tool name, X, Y and angle.</summary>
		public void GenerateCode(string file) => WriteCode(file, Name, Hits);

		internal static void WriteCode(string file, string name, IEnumerable<Hit> hits)
		{
			var sb = new StringBuilder();
			sb.AppendLine("(" + name + ")");
			foreach (var h in hits)
				sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "T{0} X{1:0.###} Y{2:0.###} A{3:0.###}", h.Name, h.X, h.Y, h.Angle));
			sb.AppendLine("M30");
			File.WriteAllText(file, sb.ToString());
		}

		public string GetFile() => mFile ?? "";

		public void Rotate(double radians)
		{
			double c = Math.Cos(radians), s = Math.Sin(radians);
			Func<double, double, double[]> f = (px, py) => new[] { px * c - py * s, px * s + py * c };
			Transform(f);
			var deg = radians * 180 / Math.PI;
			foreach (var h in Hits)
				h.Angle += deg;
		}

		public void MoveToOrigin()
		{
			var b = Bound();
			Transform((px, py) => new[] { px - b[0], py - b[1] });
		}

		void Transform(Func<double, double, double[]> f)
		{
			foreach (var e in Entities)
				e.Transform(f);
			foreach (var bd in Bends)
			{
				var a = f(bd.StartX, bd.StartY);
				var z = f(bd.EndX, bd.EndY);
				bd.StartX = a[0]; bd.StartY = a[1]; bd.EndX = z[0]; bd.EndY = z[1];
			}
			foreach (var h in Hits)
			{
				var p = f(h.X, h.Y);
				h.X = p[0]; h.Y = p[1];
			}
		}

		public void Save()
		{
			if (mFile == null)
				throw new InvalidOperationException("The part has no file yet.");
			SaveAs(mFile);
		}

		public void SaveAs(string file)
		{
			if (string.Equals(Path.GetExtension(file), ".bends", StringComparison.OrdinalIgnoreCase))
			{
				var secs = new List<TextStore> { new TextStore("Header").Add("BendCount", Bends.Count) };
				for (int i = 0; i < Bends.Count; i++)
				{
					var b = Bends[i];
					secs.Add(new TextStore("Bend " + (i + 1)).Add("StartX", b.StartX).Add("StartY", b.StartY).Add("EndX", b.EndX).Add("EndY", b.EndY)
						.Add("Angle", b.Angle).Add("Direction", b.Direction).Add("InnerRadius", b.InnerRadius));
				}
				TextStore.Write(file, secs);
				return;
			}
			TextStore.Write(file, ToStore());
			mFile = file;
		}

		public void Close() => mHost.Closed(this);

		internal void WriteToolingStatus(string iniFile)
		{
			// Bit 2 (no tooling) when neither auto tooling ran nor any tool was placed.
			var ts = Tooled || Hits.Count > 0 ? 0 : 2;
			var plines = Entities.OfType<McPline>().Where(p => p.Closed).Select(p => p.Area).OrderByDescending(a => a).ToList();
			var area = plines.Count == 0 ? 0 : plines[0] - plines.Skip(1).Sum();
			// Status, hits, used tools, then unpunched count, unpunched length and short hits (none here).
			var sts = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},0,0,0", ts, Hits.Count, GetUsedToolProp(-1, 0));
			TextStore.Write(iniFile, new[] { new TextStore("Result 1").Add("ToolingStatus", ts).Add("ToolingStatusS", sts)
				.Add("Material", Material).Add("Thickness", thickness).Add("Area", area).Add("OuterWirejointCount", 0) });
		}

		List<TextStore> ToStore()
		{
			var head = new TextStore("Part").Add("Machine", Machine).Add("Material", Material).Add("Thickness", thickness)
				.Add("Tooled", Tooled ? 1 : 0).Add("Sequenced", Sequenced ? 1 : 0).Add("CAMProps", mCAMProps);
			foreach (var kv in mNum) head.Add("Num" + kv.Key, kv.Value);
			foreach (var kv in mStr) head.Add("Str" + kv.Key, kv.Value);
			var list = new List<TextStore> { head };
			foreach (var e in Entities)
			{
				var s = new TextStore("Entity").Add("Layer", e.layername);
				if (e is McPline pl)
				{
					s.Add("Type", "Pline");
					foreach (var g in pl.Segs) s.Add("Seg", string.Join(",", g.Select(d => d.ToString(CultureInfo.InvariantCulture))));
				}
				else if (e is McTextEntity t)
					s.Add("Type", "Text").Add("Text", t.text).Add("X", t.x).Add("Y", t.y);
				list.Add(s);
			}
			foreach (var b in Bends)
				list.Add(new TextStore("Bend").Add("StartX", b.StartX).Add("StartY", b.StartY).Add("EndX", b.EndX).Add("EndY", b.EndY)
					.Add("Angle", b.Angle).Add("Direction", b.Direction).Add("InnerRadius", b.InnerRadius));
			foreach (var h in Hits)
				list.Add(new TextStore("Tool").Add("Name", h.Name).Add("Angle", h.Angle).Add("X", h.X).Add("Y", h.Y).Add("Pattern", h.Pattern)
					.Add("PatternAngle", h.PatternAngle).Add("CountX", h.CountX).Add("CountY", h.CountY).Add("PitchX", h.PitchX).Add("PitchY", h.PitchY).Add("Rotation", h.Rotation));
			return list;
		}

		internal static McPart Load(MetaCAM host, string file)
		{
			var p = new McPart(host) { mFile = file };
			foreach (var s in TextStore.Read(file))
			{
				switch (s.Name.ToLowerInvariant())
				{
					case "part":
						p.Machine = (int)s.Num("Machine");
						p.Material = s["Material"] ?? "";
						p.thickness = s.Num("Thickness");
						p.Tooled = s.Num("Tooled") != 0;
						p.Sequenced = s.Num("Sequenced") != 0;
						p.mCAMProps = s["CAMProps"] ?? "";
						foreach (var kv in s.Items)
						{
							if (kv.Key.StartsWith("Num") && int.TryParse(kv.Key.Substring(3), out var n))
								p.mNum[n] = s.Num(kv.Key);
							else if (kv.Key.StartsWith("Str") && int.TryParse(kv.Key.Substring(3), out n))
								p.mStr[n] = kv.Value;
						}
						break;
					case "entity":
						McEntity e;
						if (string.Equals(s["Type"], "Text", StringComparison.OrdinalIgnoreCase))
							e = new McTextEntity { text = s["Text"] ?? "", x = s.Num("X"), y = s.Num("Y") };
						else
						{
							var pl = new McPline();
							foreach (var kv in s.Items.Where(kv => kv.Key.Equals("Seg", StringComparison.OrdinalIgnoreCase)))
								pl.Segs.Add(kv.Value.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
							e = pl;
						}
						e.layername = s["Layer"] ?? "0";
						p.Entities.Add(e);
						break;
					case "bend":
						p.Bends.Add(new Bend { StartX = s.Num("StartX"), StartY = s.Num("StartY"), EndX = s.Num("EndX"), EndY = s.Num("EndY"), Angle = s.Num("Angle"), Direction = (int)s.Num("Direction"), InnerRadius = s.Num("InnerRadius") });
						break;
					case "tool":
						p.Hits.Add(new Hit { Name = s["Name"], Angle = s.Num("Angle"), X = s.Num("X"), Y = s.Num("Y"), Pattern = (int)s.Num("Pattern"), PatternAngle = s.Num("PatternAngle"),
							CountX = Math.Max(1, (int)s.Num("CountX")), CountY = Math.Max(1, (int)s.Num("CountY")), PitchX = s.Num("PitchX"), PitchY = s.Num("PitchY"), Rotation = s.Num("Rotation") });
						break;
				}
			}
			return p;
		}

		/// <summary>Reads LINE and LWPOLYLINE entities (group codes 8 layer, 10/20 and 11/21 points, 70 closed flag).</summary>
		internal static McPart FromDxf(MetaCAM host, string file)
		{
			var p = new McPart(host) { mName = Path.GetFileNameWithoutExtension(file) };
			var lines = File.ReadAllLines(file);
			for (int i = 0; i + 1 < lines.Length; i += 2)
			{
				if (lines[i].Trim() != "0")
					continue;
				var kind = lines[i + 1].Trim();
				if (kind != "LINE" && kind != "LWPOLYLINE")
					continue;
				string layer = "0";
				var xs = new List<double>(); var ys = new List<double>();
				double x2 = 0, y2 = 0;
				bool closed = false;
				int j = i + 2;
				for (; j + 1 < lines.Length && lines[j].Trim() != "0"; j += 2)
				{
					var v = lines[j + 1].Trim();
					double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d);
					switch (lines[j].Trim())
					{
						case "8": layer = v; break;
						case "10": xs.Add(d); break;
						case "20": ys.Add(d); break;
						case "11": x2 = d; break;
						case "21": y2 = d; break;
						case "70": closed = ((int)d & 1) != 0; break;
					}
				}
				if (kind == "LINE") { xs.Add(x2); ys.Add(y2); }
				var pl = new McPline { layername = layer };
				int n = Math.Min(xs.Count, ys.Count);
				for (int k = 0; k + 1 < n; k++)
					pl.Segs.Add(new[] { xs[k], ys[k], xs[k + 1], ys[k + 1] });
				if (closed && n > 2)
					pl.Segs.Add(new[] { xs[n - 1], ys[n - 1], xs[0], ys[0] });
				if (pl.Segs.Count > 0)
					p.Entities.Add(pl);
				i = j - 2;
			}
			return p;
		}
	}
}
