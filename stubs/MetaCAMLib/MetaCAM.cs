// Stand-in for the MetaCAM host program (its COM application/engine object and system helper).
// No COM server runs here: a MetaCAM object created in this process enters itself under the
// ProgIDs "MetaCAM5.Application.5", "MetaCAM5.Application" and "MetaCAM.Engine" in the
// AppDomain data, which plays the part of the running-object table, and leaves on Close.
// It holds the parts and layouts opened in it as plain state (see Part.cs, Layout.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace MetaCAMLib
{
	public class MetaCAM : IaMetaCAM
	{
		static readonly string[] ProgIDs = { "MetaCAM5.Application.5", "MetaCAM5.Application", "MetaCAM.Engine" };

		internal readonly List<McPart> Parts = new List<McPart>();
		McPart mActivePart;
		McLayout mActiveLayout;
		readonly McSysHelper mSys = new McSysHelper();
		string mErrorLog;

		public int Visible { get; private set; }

		public MetaCAM()
		{
			foreach (var id in ProgIDs)
				AppDomain.CurrentDomain.SetData(id, this);
		}

		public int GetPartCount() => Parts.Count;
		public dynamic GetPartByIndex(int index) => index >= 0 && index < Parts.Count ? Parts[index] : null;
		public dynamic GetActivePart() => mActivePart;
		public dynamic GetActiveLayout() => mActiveLayout;
		public dynamic GetSysHelper() => mSys;

		public dynamic OpenPart(string file)
		{
			if (!File.Exists(file))
				throw new FileNotFoundException("Part not found.", file);
			return Activate(McPart.Load(this, file));
		}

		public dynamic OpenLayout(string file)
		{
			if (!File.Exists(file))
				throw new FileNotFoundException("Layout not found.", file);
			return mActiveLayout = McLayout.Load(this, file);
		}

		/// <summary>Reads the LINE and LWPOLYLINE entities of a DXF file into a new, unsaved part; null when the file is missing.</summary>
		public dynamic ImportDXF(string file)
		{
			if (!File.Exists(file))
				return null;
			return Activate(McPart.FromDxf(this, file));
		}

		public void OpenFile(string file, int flags) => OpenPart(file);
		public dynamic GetActiveModel() => mActivePart;

		public string GetBuildNumber() => "5.0";
		public int IsReady() => 1;
		public void SetErrorLog(string file, int flags) => mErrorLog = file;
		public void Show(int show) => Visible = show;
		public dynamic NewNestJob(string name) => new McNestJob(this, name);

		public void Close()
		{
			Parts.Clear();
			mActivePart = null;
			mActiveLayout = null;
			foreach (var id in ProgIDs)
				if (AppDomain.CurrentDomain.GetData(id) == this)
					AppDomain.CurrentDomain.SetData(id, null);
		}

		/// <summary>
		/// "pxcmd:DUMPTOOLINGSTATUS,&lt;ini&gt;" writes the active part's tooling state to [Result 1] of the
		/// INI file. Other operations are noted in the error log.
		/// </summary>
		public void DoMiscOperation(string operation)
		{
			const string dump = "pxcmd:DUMPTOOLINGSTATUS,";
			if (operation != null && operation.StartsWith(dump, StringComparison.OrdinalIgnoreCase))
			{
				var part = mActivePart ?? mActiveLayout?.Parts.LastOrDefault();
				if (part == null)
					throw new InvalidOperationException("No part is open.");
				part.WriteToolingStatus(operation.Substring(dump.Length));
				return;
			}
			if (!string.IsNullOrEmpty(mErrorLog))
				File.AppendAllText(mErrorLog, "Unknown operation: " + operation + Environment.NewLine);
		}

		internal McPart Activate(McPart part)
		{
			Parts.Remove(part);
			Parts.Add(part);
			return mActivePart = part;
		}

		internal void Closed(McPart part)
		{
			Parts.Remove(part);
			if (mActivePart == part)
				mActivePart = Parts.LastOrDefault();
		}

		internal void Closed(McLayout layout)
		{
			if (mActiveLayout == layout)
				mActiveLayout = null;
		}
	}

	public class McSysHelper : IaSysHelper
	{
		/// <summary>Reads a key as GetPrivateProfileString does: names match without case, the value is trimmed, a missing file/section/key gives the default.</summary>
		public string ReadINIString(string section, string key, string defaultValue, string file)
		{
			if (!File.Exists(file))
				return defaultValue;
			foreach (var sec in TextStore.Read(file))
				if (string.Equals(sec.Name, section, StringComparison.OrdinalIgnoreCase))
					foreach (var kv in sec.Items)
						if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
							return kv.Value;
			return defaultValue;
		}

		public void Wait() => Thread.Sleep(10);
	}

	/// <summary>INI-style text: [Section] lines followed by key=value lines; sections and keys may repeat and keep their order.</summary>
	internal class TextStore
	{
		public string Name;
		public List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();

		public TextStore(string name) { Name = name; }

		public string this[string key]
		{
			get => Items.Where(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value).FirstOrDefault();
		}

		public double Num(string key) => double.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

		public TextStore Add(string key, object value)
		{
			Items.Add(new KeyValuePair<string, string>(key, Convert.ToString(value, CultureInfo.InvariantCulture)));
			return this;
		}

		public static List<TextStore> Read(string file)
		{
			var list = new List<TextStore>();
			TextStore cur = null;
			foreach (var raw in File.ReadAllLines(file))
			{
				var line = raw.Trim();
				if (line.Length == 0 || line[0] == ';')
					continue;
				if (line[0] == '[' && line.EndsWith("]"))
					list.Add(cur = new TextStore(line.Substring(1, line.Length - 2).Trim()));
				else if (cur != null && line.IndexOf('=') > 0)
				{
					var i = line.IndexOf('=');
					var value = line.Substring(i + 1).Trim();
					if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
						value = value.Substring(1, value.Length - 2);
					cur.Items.Add(new KeyValuePair<string, string>(line.Substring(0, i).Trim(), value));
				}
			}
			return list;
		}

		public static void Write(string file, IEnumerable<TextStore> sections)
		{
			var dir = Path.GetDirectoryName(file);
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			using (var w = new StreamWriter(file))
				foreach (var s in sections)
				{
					w.WriteLine("[" + s.Name + "]");
					foreach (var kv in s.Items)
						w.WriteLine(kv.Key + "=" + kv.Value);
				}
		}
	}
}
