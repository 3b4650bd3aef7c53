/*
 * Writes a sectioned text export made of a header, then numbered entries, each followed by the
 * attachments it owns. The first writer constructed parses a schema file into a static table, and
 * every Entry looks up its schema there by table name, so an Entry can only be created after some
 * writer exists. An Entry takes one value per schema field from a callback. An Attachment stores
 * hex-encoded bytes and points back to its owner entry by index. ToolARVWriter turns one tool into
 * a group entry, a type-table entry with a side-view drawing attachment, and one entry per catalog
 * piece, each with an optional drawing attachment.
 */
using System;
using Flux.Internal;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Flux
{
	public class ARVWriter
	{
		/// <summary>
		/// The schema file is parsed only while sSchemas is null, so later writers reuse it. After
		/// the START line, each block holds a table name, a key count with that many
		/// "name,changeable,unique" lines, a foreign-key count with "name,owner,nameInOwner" lines,
		/// and a field count with the field names. A "--------" separator closes the block, and the
		/// loop stops at END. If two blocks share a table name, the later one replaces the earlier.
		/// </summary>
		public ARVWriter(string type, string version) 
			{ mTyp = type; mVersion = version; 
				if (sSchemas==null)
				{
					sSchemas = new Dictionary<string, TableSchema>();
					List<string> lines;
					using (Stream s = BA.OpenRead("wad:core/bend/toolarv-export-schema.txt")) 
						lines = s.ReadAllLines();
					int i = lines.IndexOf("START")+1;
					while ( lines[i]!="END" )
					{
						string tname = lines[i++];
						Key[] keys = new Key[lines[i++].ToInt()];
						for (int j=0; j<keys.Length; j++) 
						{
							var sc = lines[i++].SplitCSV();
							keys[j] = new Key(sc[0], bool.Parse(sc[1]), bool.Parse(sc[2]));
						}
						FKey[] fkeys = new FKey[lines[i++].ToInt()];
						for (int j=0; j<fkeys.Length; j++) 
						{
							var sc = lines[i++].SplitCSV();
							fkeys[j] = new FKey(sc[0], sc[1], sc[2]);
						}
						string[] fields = new string[lines[i++].ToInt()];
						for (int j=0; j<fields.Length; j++)  fields[j] = lines[i++].Trim();
						if (!lines[i++].StartsWith("--------")) BA.Fatal("ARVTableSchema.txt broken");
						var tschema = new TableSchema(tname, keys, fkeys, fields);
						sSchemas[tschema.Name] = tschema;
					}
				}
			}
		
		/// <summary>
		/// Indexes start at 1 and follow the order of Add calls. These numbers appear in the
		/// section headers and in each attachment's entry reference.
		/// </summary>
		protected void Add(Entry entry) { 
			entry.Index = mEntries.Count+1; 
			mEntries.Add(entry); 
		}
		protected void Add(Attachment attachment) { 
			attachment.Index = mAttachments.Count+1; 
			mAttachments.Add(attachment); 
		}
		/// <summary>
		/// Each entry is followed by the attachments whose Owner is that same entry object. An
		/// attachment keeps the index from its Add call, which need not match the order in which it
		/// is written.
		/// </summary>
		public void Save(string file)
		{
			using (StreamWriter w = new StreamWriter(file))
			{
				w.WriteLine($"[HEADER]\r\ntyp:\t{mTyp}\r\ntops600_version:\t{mVersion}");
				w.WriteLine($"entries:\t{mEntries.Count}\r\nattachements:\t{mAttachments.Count}");
				foreach (Entry e in mEntries)
				{
					e.Write(w);
					var atts = from a in mAttachments where a.Owner==e select a;
					foreach (Attachment a in atts) a.Write(w);
				}
			}

		}

		private readonly string mTyp;
		private readonly string mVersion;
		private readonly List<Entry> mEntries = new List<Entry>();
		private readonly List<Attachment> mAttachments = new List<Attachment>();

		private class TableSchema
		{
			public TableSchema(string name, Key[] keys, FKey[] fkeys, string[] fields)
				{ Name=name; Keys=keys; FKeys=fkeys; Fields=fields; }
			public readonly string Name;
			public readonly Key[] Keys;
			public readonly FKey[] FKeys;
			public readonly string[] Fields;
		}
		private struct Key
		{
			public Key(string name, bool changeable, bool unique)
				{ Name=name; Changeable=changeable; Unique=unique; }
			public readonly string Name;
			public readonly bool Changeable;
			public readonly bool Unique;
		}
		private struct FKey
		{
			public FKey(string name, string owner, string nameInOwner)
				{ Name=name; Owner=owner; NameInOwner=nameInOwner; }
			public readonly string Name;
			public readonly string Owner;
			public readonly string NameInOwner;
		}
		private static Dictionary<string, TableSchema> sSchemas;
		
		/// <summary>
		/// Values are pulled once, at construction, in schema field order, so later changes to the
		/// source are not seen.
		/// </summary>
		public class Entry
		{
			public Entry(string table, Func<string, object> valueFunc)
			{
				mTable = sSchemas[table];
				mValues = mTable.Fields.Select(valueFunc).ToArray();
			}
			public void Write(TextWriter w) 
			{
				TableSchema t = mTable;
				// ToolARVWriter builds schema keys such as "WZG_ZBIEG//Die" and
				// "WZG_ZBIEG//Punch". Passing the name through TrimSuffix("//") lets both keys be
				// written under one table name.
				w.WriteLine($"\r\n[ENTRY_{Index}]\r\ntable:\t{t.Name.TrimSuffix("//")}\r\nkeys:\t{t.Keys.Length}");
				for (int i=1; i<=t.Keys.Length; i++)
				{
					Key k = t.Keys[i-1];
					string unique = k.Unique ? "unique" : "no";
					w.WriteLine($"keyname{i}:\t{k.Name}\r\nkeychangeable{i}:\t{YesNo(k.Changeable)}");
					// The uniqueness line is only written for changeable keys.
					if (k.Changeable) w.WriteLine($"keyunique{i}:\t{unique}");
				}
				w.WriteLine($"fkeysets:\t{t.FKeys.Length}");
				for (int i=1; i<=t.FKeys.Length; i++)
				{
					FKey k = t.FKeys[i-1];
					// Every foreign key set is written with its own index, as a one-key set.
					w.WriteLine($"fkeys{i}:\t1\r\nfkeyname{i}_1:\t{k.Name}");
					w.WriteLine($"fkeyowner{i}_1:\t{k.Owner}\r\nfkeyownername{i}_1:\t{k.NameInOwner}");
				}
				w.WriteLine($"attributes:\t{t.Fields.Length}");
				for (int i = 1; i<=t.Fields.Length; i++)
				{
					w.WriteLine($"attribname{i}:\t{t.Fields[i-1]}");
					object value = mValues[i-1];
					string svalue;
					// Doubles and floats get two decimals before Unminus, so 12.345 becomes
					// "12.35". Strings are wrapped in single quotes, and null becomes an empty
					// value.
					switch (value)
					{
						case double d: svalue = d.ToString("F2").Unminus(); break;
						case float f: svalue = f.ToString("F2").Unminus(); break;
						case string s: svalue = "'"+s+"'"; break;
						default: svalue = value?.ToString() ?? ""; break;
					}
				w.WriteLine($"attribvalue{i}:\t{svalue}");
				}
			}
			string YesNo(bool val) { return val ? "yes" : "no"; }
			public int Index;
			private readonly TableSchema mTable;
			private readonly object[] mValues;
		}
		public class Attachment
		{
			public Attachment(string name, string typ, byte[] data, Entry owner)
			{
				mName = name; mTyp = typ; mData = data; Owner = owner;
			}
			public void Write(TextWriter w) 
			{
				w.WriteLine($"\r\n[ATTACHEMENT_{Index}]\r\nentries:\t1\r\nname:\t{mName}\r\ntyp:\t{mTyp}");
				w.WriteLine($"data:\t{ToHex(mData)}\r\nentry1:\t{Owner.Index}");
			}

			/// <summary>
			/// Each byte becomes two uppercase hex digits, high nibble first. For 0x3C,
			/// 0x3C&gt;&gt;4 is 3 and 0x3C&amp;0xF is 12, which gives "3C".
			/// </summary>
			private static string ToHex(byte[] bytes)
			{
				var sb = new StringBuilder(bytes.Length * 2);
				const string hex = "0123456789ABCDEF";
				foreach (byte b in bytes) { sb.Append(hex[b >> 4]); sb.Append(hex[b & 0xF]); }
				return sb.ToString();
			}
			public int Index;
			public readonly Entry Owner;
			private readonly string mName;
			private readonly string mTyp;
			private readonly byte[] mData;
		}

	}

	public class ToolARVWriter : ARVWriter
	{
		public ToolARVWriter() : base("tool", "4.15") {}
		/// <summary>
		/// Returns false for a tool that cannot be exported: its WZGTyp is not in sWZGTable, or it
		/// is an adapter with one of the listed bottom valencies, an SZB top valency or the
		/// DVHolder flavor. With justChecking set, nothing is added.
		/// </summary>
		public bool Add(BTool tool, bool justChecking=false)
		{
			if (!sWZGTable.ContainsKey(tool.WZGTyp)) return false;
			BAdapter ba = tool as BAdapter;
			if (ba!=null)
			{
				var bv = ba.BottomValency;
				if (bv==EBValency.HZB || bv==EBValency.H209S || bv==EBValency.H308K || bv==EBValency.H308S) return false;
				var tv = ba.TopValency;
				if (tv==EBValency.SZB) return false;
				if (ba.SplFlavor==BTool.ESplFlavor.DVHolder) return false;
			}
			if (!justChecking)
			{
				BDie d = tool as BDie; if (d!=null) Add(d);
				BPunch p = tool as BPunch; if (p!=null) Add(p);
				BAdapter a = tool as BAdapter; if (a!=null) Add(a);
			}
			return true;
		}

		//--CanWrite---------------------------------
		
		public static bool CanWrite(BTool tool)
		{
			// A temporary writer is built only to run the checks, which also ensures the schemas
			// are loaded.
			ToolARVWriter saw = new ToolARVWriter();
			return saw.Add(tool, true);
		}
		
		//--die---------------------------------

		private void Add(BDie d)
		{
			Entry e;
			ToolARVFields tfi = new ToolARVFields(d);
			// The group entry comes first. The type-table entry, whose key gets the "//Die" suffix
			// for WZG_ZBIEG, receives the side-view attachment. Pieces use the ZBIEG attribute
			// table for type 46, the code sWZGTable maps to WZG_ZBIEG.
			Add(e = new Entry("WZG_MA_GRUPPE", tfi.GetValue));
			string table = sWZGTable[d.WZGTyp];
			if (table=="WZG_ZBIEG") table += "//Die";
			Add(e = new Entry(table, tfi.GetValue));
			AddSideView(tfi, e, Geo.V2(0,0));

			AddPieces(d, d.WZGTyp==46 ? "WZG_ZBIEG_ATTRIBUTE" : "WZG_MA_ATTRIBUTE", Geo.V2(0,0));
		}

		//--adapter---------------------------------

		private void Add(BAdapter b)
		{
			Entry e;
			ToolARVFields tfi = new ToolARVFields(b);
			Add(e = new Entry(sWZGTable[b.WZGTyp], tfi.GetValue));
			// Upper adapters raise the gauge point by 36, an H391K bottom valency resets it to
			// zero, and a short name containing "OwAdaptamada" lowers it by 6. For example, an
			// upper adapter with that name ends at 30, and one that is also H391K ends at -6.
			Vector2 extra = Vector2.Zero;
			if (b.IsUpper) extra = Geo.V2(0,36);
			if (b.BottomValency==EBValency.H391K) extra = Vector2.Zero;
			if (b.ShortName.ContainsIC("OwAdaptamada")) extra.Y-=6;
			AddSideView(tfi, e, extra);

			// Adapter piece drawings are shifted up by the install height.
			AddPieces(b, "WZG_ADAPTER_ATTRIBUTE", Geo.V2(0, b.InstallHeight));
		}

		//--Punch---------------------------------

		private void Add(BPunch p)
		{
			Entry e;
			ToolARVFields tfi = new ToolARVFields(p);
			// The group entry is not kept, so the side view attaches to the type-table entry. For
			// pieces, the RShaft flavor takes precedence over type 46.
			Add(new Entry("WZG_OW_GRUPPE", tfi.GetValue));
			string table = sWZGTable[p.WZGTyp];
			if (table=="WZG_ZBIEG") table += "//Punch";
			Add(e = new Entry(table, tfi.GetValue));
			AddSideView(tfi, e, Geo.V2(0,0));

			AddPieces(p, p.SplFlavor==BTool.ESplFlavor.RShaft ? "WZG_WELLE_ATTRIBUTE" 
					: p.WZGTyp==46 ? "WZG_ZBIEG_ATTRIBUTE" 
					: "WZG_OW_ATTRIBUTE", Geo.V2(0,0));
		}
		
		//--AddPieces---------------------------------

		private void AddPieces(BTool tool, string name, Vector2 shift)
		{
			// Every catalog piece becomes an entry; a drawing is attached only when GetPieceDwg
			// returns data.
			BTool.CatalogPiece[] cplist = tool.GetCatalogPieces(tool.Owner.Inventory);
			foreach (var cp in cplist)
			{
				ToolARVPieceFields tpi = new ToolARVPieceFields(tool, cp);
				Entry e;
				Add(e = new Entry(name, tpi.GetValue));
				byte[] data = GetPieceDwg(cp, shift);
				if (data!=null) Add(new Attachment(tpi.DwgName, "wzg", data, e));
			}
		}
		
		//--AddSideView---------------------------------

		private void AddSideView(ToolARVFields tfp, Entry e, Vector2 extra)
		{
			// The profile is moved so its bounding box starts at the origin. The point's Y is the
			// tool height, negated for upper tools, plus both shifts. For a lower tool of height
			// 100 with YMin -100, shift.Y is 100 and the point lies at Y 200 plus extra.Y.
			Drawing2 d = GetProfileDwg(tfp.T, out Vector2 shift);
			double gageLineY = tfp.T.Height*(tfp.T.IsUpper ? -1 : 1) + shift.Y+extra.Y;
			d.Entities.Add(new E2Point(Geo.P2(shift.X, gageLineY)));
			byte[] data = GEOWriter.SaveToByteArray(d, false);
			Add(new Attachment(tfp.DwgName, "wzg", data, e));
		}
		
		//--GetPieceDwg---------------------------------

		private byte[] GetPieceDwg(BTool.CatalogPiece pc, Vector2 shift) 
		{
			// A piece without shapes yields no attachment.
			if (pc.Shapes==null) return null;
			Drawing2 dwg = new Drawing2();
			Bound2 b = new Bound2(pc.Shapes);
			// The move places the bounding-box minimum at the origin, and then the shift is added.
			// With XMin -5, YMin 2 and shift (0,40), each polyline moves by (5,38).
			Vector2 move = Geo.V2(-b.XMin, -b.YMin);
			foreach (Pline pl in pc.Shapes) dwg.Add(pl.Clone().Move(move+shift));
		    // add marker to each 2D dwg
			dwg.Entities.Add(new E2Point(Point2.Zero));
			return GEOWriter.SaveToByteArray(dwg);
		}
		
		//--GetProfileDwg---------------------------------

		private Drawing2 GetProfileDwg(BTool tool, out Vector2 shift)
		{
			Drawing2 d = new Drawing2();
			Bound2 b = new Bound2(tool.Shape);
			shift = Geo.V2(-b.XMin, -b.YMin);
			foreach (Pline pl in tool.Shape) d.Add(pl.Clone().Move(shift));
			return d;
		}

		/// <summary>
		/// Two type codes share WZG_HALTER. Any code absent here makes Add return false.
		/// </summary>
		static readonly Dictionary<int, string> sWZGTable = new Dictionary<int, string>()
		{

			{44, "WZG_HALTER"},
			{38, "WZG_OW"},
			{39, "WZG_MA"},
			{40, "WZG_WELLE"},
			{46, "WZG_ZBIEG"},
			{45, "WZG_ADAPTER"},
			{43, "WZG_HALTER"},
		};
	}
}
