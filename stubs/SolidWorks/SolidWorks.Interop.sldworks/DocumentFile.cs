// Stand-in for SolidWorks' document files (.sldprt, .sldasm, .slddrw). The real format can't be had here, so the
// stand-in keeps a document's state in a small text file, one "key=value" line each, that it reads on open and
// writes on Save and SaveAs:
//   type=part | assembly | drawing          (else taken from the extension)
//   configuration=<name>                    (one line per configuration; the first is active unless active= names one)
//   active=<name>
//   material=<database>|<material>          (all configurations) ; material@<configuration>=<database>|<material>
//   sheetmetal=true                         ; thickness=<metres> ; bodies=<count, default 1>
//   custom:<name>=<value>                   (document custom property)
//   property@<configuration>:<name>=<value> (configuration custom property)
//   component=<path>|<configuration>|<1 when suppressed>   (assemblies; relative paths are taken from the file's folder)
// A file that holds no such lines opens as an empty document of its extension's type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SldWorks
{
	internal static class DocumentFile
	{
		static IEnumerable<(string key, string value)> Lines(string path)
		{
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				yield break;
			}
			foreach (var line in lines)
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					yield return (line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
			}
		}

		internal static int? ReadType(string path)
		{
			var t = Lines(path).Where(l => l.key == "type").Select(l => l.value.ToLowerInvariant()).FirstOrDefault();
			return t == "part" ? SldWorksClass.swDocPART : t == "assembly" ? SldWorksClass.swDocASSEMBLY : t == "drawing" ? SldWorksClass.swDocDRAWING : (int?)null;
		}

		internal static void Read(SwDocument doc, string path)
		{
			string active = null;
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			var lines = Lines(path).ToList();
			foreach (var (key, value) in lines.Where(l => l.key == "configuration"))
				doc.Config(value, true);
			foreach (var (key, value) in lines)
			{
				if (key == "active")
					active = value;
				else if (key == "material")
				{
					foreach (var cfg in doc.Configurations.DefaultIfEmpty(doc.ActiveConfig))
						SetMaterial(cfg, value);
				}
				else if (key.StartsWith("material@", StringComparison.Ordinal))
					SetMaterial(doc.Config(key.Substring(9), true), value);
				else if (key.StartsWith("custom:", StringComparison.Ordinal))
					doc.CustomInfo.Add(new KeyValuePair<string, string>(key.Substring(7), value));
				else if (key.StartsWith("property@", StringComparison.Ordinal) && key.IndexOf(':') > 9)
				{
					int colon = key.IndexOf(':');
					doc.Config(key.Substring(9, colon - 9), true).Props.Add(new KeyValuePair<string, string>(key.Substring(colon + 1), value));
				}
				else if (doc is SwPart part)
				{
					if (key == "sheetmetal")
						part.SheetMetal = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
					else if (key == "thickness")
						part.Thickness = double.Parse(value, CultureInfo.InvariantCulture);
					else if (key == "bodies")
						part.BodyCount = int.Parse(value, CultureInfo.InvariantCulture);
				}
				else if (doc is SwAssembly asm && key == "component")
				{
					var f = value.Split('|');
					var p = f[0].Trim();
					if (!Path.IsPathRooted(p))
						p = Path.Combine(dir, p);
					asm.AddComponent(p, f.Length > 1 && f[1].Trim() != "" ? f[1].Trim() : "Default", f.Length > 2 && f[2].Trim() == "1");
				}
			}
			if (active != null)
				doc.ShowConfiguration2(active);
		}

		static void SetMaterial(SwConfiguration cfg, string value)
		{
			int bar = value.IndexOf('|');
			cfg.MaterialDatabase = bar < 0 ? "" : value.Substring(0, bar);
			cfg.Material = bar < 0 ? value : value.Substring(bar + 1);
		}

		internal static void Write(SwDocument doc, string path)
		{
			var sb = new StringBuilder();
			sb.AppendLine("type=" + (doc is SwAssembly ? "assembly" : doc is SwDrawing ? "drawing" : "part"));
			_ = doc.ActiveConfig;
			foreach (var cfg in doc.Configurations)
				sb.AppendLine("configuration=" + cfg.Name);
			sb.AppendLine("active=" + doc.ActiveConfig.Name);
			foreach (var cfg in doc.Configurations)
			{
				if (!string.IsNullOrEmpty(cfg.Material))
					sb.AppendLine($"material@{cfg.Name}={cfg.MaterialDatabase}|{cfg.Material}");
				foreach (var kv in cfg.Props)
					sb.AppendLine($"property@{cfg.Name}:{kv.Key}={kv.Value}");
			}
			foreach (var kv in doc.CustomInfo)
				sb.AppendLine($"custom:{kv.Key}={kv.Value}");
			if (doc is SwPart part)
			{
				sb.AppendLine("sheetmetal=" + (part.SheetMetal ? "true" : "false"));
				sb.AppendLine("thickness=" + part.Thickness.ToString("R", CultureInfo.InvariantCulture));
				sb.AppendLine("bodies=" + part.BodyCount.ToString(CultureInfo.InvariantCulture));
			}
			if (doc is SwAssembly asm)
			{
				foreach (var c in asm.Components)
					sb.AppendLine($"component={c.Path}|{c.ReferencedConfiguration}|{(c.Suppressed ? 1 : 0)}");
			}
			File.WriteAllText(path, sb.ToString());
		}
	}
}
