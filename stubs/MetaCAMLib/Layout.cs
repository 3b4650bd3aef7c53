// Stand-in for a MetaCAM nest layout: a sheet with the parts placed on it, kept as plain state.
// The stand-in's own layout file is INI-style text:
//   [Layout]  Name, SheetX, SheetY, Sequenced, NumN=<numeric prop N>
//   [Part]  File=<part file>   (one section per inserted part)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MetaCAMLib
{
	public class McLayout : IaLayout
	{
		readonly MetaCAM mHost;
		string mFile;
		internal readonly List<McPart> Parts = new List<McPart>();
		readonly List<string> mPartFiles = new List<string>();
		readonly Dictionary<int, double> mNum = new Dictionary<int, double>();
		readonly List<int[]> mCommands = new List<int[]>();
		double mSheetX, mSheetY;
		bool mSequenced;

		internal McLayout(MetaCAM host) { mHost = host; }

		public string Name { get; set; } = "";
		/// <summary>1 after a change that is not saved yet.</summary>
		public int Dirty { get; private set; }

		/// <summary>0: number of changes made, 12/13: sheet size; others as stored.</summary>
		public double GetNumericProp(int prop)
		{
			switch (prop)
			{
				case 12: return mSheetX;
				case 13: return mSheetY;
			}
			return mNum.TryGetValue(prop, out var v) ? v : 0;
		}

		public string GetUsedToolProp(int tool, int prop) => McPart.UsedToolProp(Parts.SelectMany(p => p.Hits), tool, prop);
		public int GetUniquePartCount() => mPartFiles.Distinct(StringComparer.OrdinalIgnoreCase).Count();
		/// <summary>0 when every part is tooled, else 2 (no tooling).</summary>
		public int GetToolingStatus() => Parts.All(p => p.Tooled || p.Hits.Count > 0) ? 0 : 2;

		public void InsertPart(string file, int flags)
		{
			Parts.Add(McPart.Load(mHost, file));
			mPartFiles.Add(file);
			Changed();
		}

		/// <summary>Menu commands are only recorded.</summary>
		public void IssueCommand(int command, int arg)
		{
			mCommands.Add(new[] { command, arg });
			Changed();
		}

		public void SliceTheSheet(double sizeX, double sizeY, double gapX, double gapY, int countX, int countY, int flags)
		{
			mSheetX = sizeX * countX + gapX * (countX - 1);
			mSheetY = sizeY * countY + gapY * (countY - 1);
			Changed();
		}

		public void DoSequencing(int mode) => mSequenced = true;
		public void GenerateCode(string file) => McPart.WriteCode(file, Name, Parts.SelectMany(p => p.Hits));
		public void GenerateCodeAndDisplay(int flags) => GenerateCode(Path.ChangeExtension(mFile ?? Path.Combine(Path.GetTempPath(), Name + ".lyt"), ".nc"));
		public string GetFile() => mFile ?? "";

		public void SaveAs(string file, int flags)
		{
			var head = new TextStore("Layout").Add("Name", Name).Add("SheetX", mSheetX).Add("SheetY", mSheetY).Add("Sequenced", mSequenced ? 1 : 0);
			foreach (var kv in mNum) head.Add("Num" + kv.Key, kv.Value);
			TextStore.Write(file, new[] { head }.Concat(mPartFiles.Select(f => new TextStore("Part").Add("File", f))));
			mFile = file;
			Dirty = 0;
		}

		public void Close() => mHost.Closed(this);

		void Changed()
		{
			Dirty = 1;
			mNum[0] = GetNumericProp(0) + 1;
		}

		internal static McLayout Load(MetaCAM host, string file)
		{
			var l = new McLayout(host) { mFile = file };
			foreach (var s in TextStore.Read(file))
			{
				if (s.Name.Equals("Layout", StringComparison.OrdinalIgnoreCase))
				{
					l.Name = s["Name"] ?? Path.GetFileNameWithoutExtension(file);
					l.mSheetX = s.Num("SheetX");
					l.mSheetY = s.Num("SheetY");
					l.mSequenced = s.Num("Sequenced") != 0;
					foreach (var kv in s.Items)
						if (kv.Key.StartsWith("Num") && int.TryParse(kv.Key.Substring(3), out var n))
							l.mNum[n] = s.Num(kv.Key);
				}
				else if (s.Name.Equals("Part", StringComparison.OrdinalIgnoreCase) && File.Exists(s["File"]))
				{
					l.Parts.Add(McPart.Load(host, s["File"]));
					l.mPartFiles.Add(s["File"]);
				}
			}
			return l;
		}
	}
}
