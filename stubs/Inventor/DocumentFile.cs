// Stand-in for Inventor's document files (.ipt, .iam). The real format can't be had here, so the stand-in keeps a
// document's state in a small text file, one "key=value" line each, that it reads on open and writes on Save, SaveAs
// and a translator's SaveCopyAs:
//   type=part | assembly                      (else taken from the extension)
//   sheetmetal=true ; thickness=<centimetres> ; material=<material name>     (parts)
//   property:<property set name>:<property name>=<value>   (iProperties, e.g. property:Inventor User Defined Properties:Customer=ACME)
//   occurrence=<path>|<1 when suppressed>     (assemblies; relative paths are taken from the file's folder)
// Opened parts get the "Design Tracking Properties" Part Number (file name) and Material unless the file sets them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Inventor
{
	internal static class DocumentFile
	{
		static List<(string key, string value)> Lines(string path) =>
			File.ReadAllLines(path).Select(l => (l, eq: l.IndexOf('='))).Where(x => x.eq > 0)
				.Select(x => (x.l.Substring(0, x.eq).Trim(), x.l.Substring(x.eq + 1).Trim())).ToList();

		internal static DocumentTypeEnum? ReadType(string path)
		{
			var t = Lines(path).Where(l => l.key == "type").Select(l => l.value.ToLowerInvariant()).FirstOrDefault();
			return t == "part" ? DocumentTypeEnum.kPartDocumentObject : t == "assembly" ? DocumentTypeEnum.kAssemblyDocumentObject : (DocumentTypeEnum?)null;
		}

		internal static void Read(InvDocument doc, string path)
		{
			var dir = Path.GetDirectoryName(Path.GetFullPath(path));
			foreach (var (key, value) in Lines(path))
			{
				if (key.StartsWith("property:", StringComparison.Ordinal) && key.IndexOf(':', 9) > 9)
				{
					int colon = key.IndexOf(':', 9);
					doc.Props.Set(key.Substring(9, colon - 9))?.Set(key.Substring(colon + 1), value);
				}
				else if (doc is InvPart part)
				{
					if (key == "sheetmetal")
						part.SheetMetal = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
					else if (key == "thickness")
						part.Thickness = double.Parse(value, CultureInfo.InvariantCulture);
					else if (key == "material")
						part.Material = value;
				}
				else if (doc is InvAssembly asm && key == "occurrence")
				{
					var f = value.Split('|');
					var p = f[0].Trim();
					if (!Path.IsPathRooted(p))
						p = Path.Combine(dir, p);
					asm.AddOccurrence(p, f.Length > 1 && f[1].Trim() == "1");
				}
			}
			var dt = doc.Props.Set(InvPropertySets.DesignTracking);
			if (dt.Find("Part Number") == null)
				dt.Set("Part Number", Path.GetFileNameWithoutExtension(path));
			if (doc is InvPart pt && dt.Find("Material") == null)
				dt.Set("Material", pt.Material);
		}

		internal static void Write(InvDocument doc, string path)
		{
			var sb = new StringBuilder();
			sb.AppendLine("type=" + (doc is InvAssembly ? "assembly" : "part"));
			if (doc is InvPart part)
			{
				sb.AppendLine("sheetmetal=" + (part.SheetMetal ? "true" : "false"));
				sb.AppendLine("thickness=" + part.Thickness.ToString("R", CultureInfo.InvariantCulture));
				sb.AppendLine("material=" + part.Material);
			}
			foreach (InvPropertySet set in doc.Props)
				foreach (InvProperty p in set)
					sb.AppendLine($"property:{set.Name}:{p.Name}={p.Value}");
			if (doc is InvAssembly asm)
				foreach (var o in asm.Occurrences)
					sb.AppendLine($"occurrence={o.Path}|{(o.Suppressed ? 1 : 0)}");
			File.WriteAllText(path, sb.ToString());
		}
	}
}
