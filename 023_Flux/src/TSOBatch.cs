/*
 * Holds a batch of parts for bend-setup optimization, merges their bend setups by OptimizeID,
 * builds tool piece lists and writes the results. Optimize records before and after counts of
 * setups, mounts and pieces in Study, then clears the cached Setups so they are rebuilt from the
 * optimized parts. SaveResults renders HTML reports, writes per-setup folders with part files, NC
 * code, reports and XML, and finally saves the batch file or fills the Boost output and calls the
 * mediator. The presence of Boost changes the folder layout and the file names. SaveXML writes its
 * part and before/after sections only once Study is set, so Optimize must run before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Flux.Hex;
using System.Linq;
using System.IO.Compression;

namespace Flux {
	public class TSOBatch
	{
		private AList<PartData> mData = new ();
		/// <summary>
		/// Skipped parts are kept apart from Data, so BendCount, Setups, GetParts and SaveResults
		/// ignore them.
		/// </summary>
		private AList<PartData> mSkippedData = new ();
		public AList<PartData> Data => mData;
		public AList<PartData> SkippedData => mSkippedData;
		public FBoost Boost;
		private string _filename;
		/// <summary>
		/// Index of the setup whose report is being rendered inside SaveResults; it is reset to 0
		/// at the end.
		/// </summary>
		public int RepIndex;
		/// <summary>
		/// Six counts: indices 0, 2 and 4 hold the setups, mounts and pieces before optimizing, and
		/// indices 1, 3 and 5 hold the same counts after.
		/// </summary>
		public int[] Study;
		/// <summary>
		/// Cached merged setups; null makes the Setups getter rebuild them from Data.
		/// </summary>
		private BendSetup[] _setups;
		private TSOSettings mSettings;


		public TSOBatch() { }
		private TSOBatch (IEnumerable<BendSetup> setups) { _setups = setups.ToArray (); }
		public static TSOBatch Load (string file) { var b = (TSOBatch) AuCurl.Load (file); b.Filename = file; return b; }
		public static TSOBatch LoadPreOptimized (IEnumerable<Part> parts) { return new TSOBatch (parts.SelectMany (a => a.BendTech.Setups)); }
		public bool IsBoost => Boost != null;
		
		public void CloseAllParts() {
			foreach (PartData data in mData) {
				Hub.ClosePartByJobID(data.Part.Info.BoostJobId, true);
			}
		}

		public int BendCount => Data.Sum (a => a.Part.BendTech.ValidOps.Count);

		public string Filename {
			get => _filename;
			set => _filename = value;
		}

		/// <summary>
		/// Taken from the first part only; an empty batch gives null.
		/// </summary>
		public BendMachine Machine => mData.Count == 0 ? null : mData [0].Part.BendTech.BMachine;

		#region Tool related things
		public class ToolData {
			public BTool Tool;
			public List<BTool.CatalogPiece> Pieces = new ();
		}
		/// <summary>
		/// nSetup -1 takes every setup; any other value is a position in the Setups array. Within
		/// one setup, equal pieces (by EQ) are counted once per occurrence across all mounts of a
		/// tool. Across setups the larger quantity is kept rather than the sum, so 3 of a piece in
		/// one setup and 2 in another gives 3.
		/// </summary>
		public List<ToolData> GetTools (int nSetup) {
			var r = new List<ToolData> ();
			for (int i = 0; i < Setups.Length; i++) {
				if (nSetup != -1 && i != nSetup)
					continue;
				var setup = Setups [i];
				var tds = new List<ToolData> ();
				foreach (var m in setup.Mounts) {
					var td = tds.FirstOrDefault (a => a.Tool == m.Tool);
					if (td == null) tds.Add (td = new() { Tool = m.Tool });
					foreach (var p in m.Pieces) {
						int i0 = td.Pieces.IndexOf (a => p.EQ (a));
						if (i0 == -1) {
							i0 = td.Pieces.Count;
							// The order number comes from the first catalog entry of the tool that
							// matches the piece by EQ.
							var cp = new BTool.CatalogPiece { Kind = p.Kind, WZGArt = p.WZGArt, Length = p.Length, Finish = p.Finish };
							var cpRef = m.Tool.CatalogSet.FirstOrDefault (a => p.EQ (a));
							cp.OrderNo = cpRef.OrderNo;
							td.Pieces.Add (cp);
						}
						// The entry is read out, incremented and written back into the list.
						var piece = td.Pieces [i0];
						piece.Qty++;
						td.Pieces [i0] = piece;
					}

				}
				foreach (var td in tds) {

					var td0 = r.FirstOrDefault (a => a.Tool == td.Tool);
					if (td0 == null)
						r.Add (td);
					else {
						foreach (var cp in td.Pieces) {

							var i0 = td0.Pieces.IndexOf (a => a.EQ (cp));
							if (i0 == -1)
								td0.Pieces.Add (cp);
							else {
								var cp0 = td0.Pieces [i0];
								cp0.Qty = Math.Max (cp.Qty, cp0.Qty);
								td0.Pieces [i0] = cp0;
							}
						}
					}

				}
			}
			// Tools are ordered by kind and then name; their pieces longest first, then by WZGArt.
			r = r.OrderBy (a => a.Tool.Kind).ThenBy (b => b.Tool.Name).ToList ();
			foreach (var x in r) {
				x.Pieces = x.Pieces.OrderByDescending (a => a.Length).ThenBy (a => a.WZGArt).ToList ();
			}
			return r;
		}
		#endregion
		/// <summary>
		/// Here nSetup is compared with OptimizeID minus one, so nSetup 0 selects parts that have a
		/// setup with OptimizeID 1.
		/// </summary>
		public List<PartData> GetParts (int nSetup) => Data.Where (a => a.Part.BendTech.Setups.Any (s => nSetup == -1 || s.OptimizeID == nSetup + 1)).ToList ();
		public BendSetup [] Setups {
			get {
				// Keeps one setup per OptimizeID, with the last one seen winning, sorted by ID.
				// The cache lasts until Optimize clears it.
				if (_setups == null) {
					var d = new Dictionary<int, BendSetup> ();
					foreach (var setup in Data.SelectMany (a => a.Part.BendTech.Setups))
						d [setup.OptimizeID] = setup;
					_setups = d.Values.OrderBy (a => a.OptimizeID).ToArray ();
				}
				return _setups;
			}
		}

		public BTool[] Tools {
			get {
				return GetTools (-1).Select (a => a.Tool).ToArray ();
			}
		}

		public void Remove (Part part) {
			mData.RemoveIf (a => a.Part == part);
		}
		public void AddPart (Part part) {
			// TStamp records the file time of the part file at the moment it is added.
			var pd = new PartData () { OriginalFile = part.Info.FileName, TStamp = FX.GetFileTime (part.Info.FileName), Part = part };
			mData.Add (pd);
		}
		public void AddSkippedPart (Part part) {
			var pd = new PartData () { OriginalFile = part.Info.FileName, TStamp = FX.GetFileTime (part.Info.FileName), Part = part, Skipped = true};
			mSkippedData.Add (pd);
		}

		public void Optimize () {
			var sw = Stopwatch.StartNew ();
			int[] study = new int[6];
			var parts = Data.Select (a => a.Part).ToList ();
			List<BendSetup> l;
			{
				l = parts.SelectMany (a => a.BendTech.Setups).ToList ();
				// The before counts include every setup of every part; the after counts at 230
				// count each OptimizeID only once.
				count_stats (out study [0], out study [2], out study [4], ref l);
			}
			BOptimizer.Optimize (parts);
			{
				l = parts.SelectMany (a => a.BendTech.Setups).DistinctBy (a => a.OptimizeID).ToList ();
				count_stats (out study [1], out study [3], out study [5], ref l);
			}
			Study = study;
			_setups = null;
			sw.Stop ();
			// The elapsed time is floored at 0.1 s for the log message.
			var e = Math.Max (sw.Elapsed.TotalSeconds, 0.1);
			FX.Out (EOut.Info, $"{parts.Count} parts optimized in {e.ToString ("F1")}s");
		}
		#region Save things
		public void SaveResults (Action<double> progress) {
			// save all parts
			var folder = Path.GetDirectoryName (Filename);
			// A copy that fails is silently skipped.
			if (Settings.CopyPartsToInput) {
				var folder2 = $"{folder}\\Input";
				Directory.CreateDirectory (folder2);
				foreach (var item in Data) {
					var f = item.OriginalFile;
					var g = $"{folder2}\\{Path.GetFileName (f)}";
					try { File.Copy (f, g, true); } catch { }
				}
			}

			// In Boost mode the output goes directly into the batch folder; otherwise it goes into
			// an Output subfolder.
			var folder0 = folder + (IsBoost ? "" : "\\Output");
			Directory.CreateDirectory (folder0);
			var rep = Report.Load ("wad:Report/tso-summary.ftrep");
			var source = new Dictionary<string, object> { ["Job"] = this };
			Hub.APIWrapper.Invoke (source);
			rep.View = Report.EView.Render;
			rep.Source = source;
			try { using (var w = new HTMLWriter (folder0 + "\\summary.html")) rep.Render (w); }
			catch { }

			// total counts part and setup pairs, and done rises once per pair written. Two parts
			// with 2 and 1 setups give a total of 3, so progress reaches 1.0.
			double total = Data.Sum (a => (double)a.Part.BendTech.Setups.Count), done = 0;
			for (int n = 0; n < Setups.Length; n++) {
				var setup = Setups [n];
				RepIndex= n;
				var folder1 = folder0 + (IsBoost ? "" : $"\\Setup{setup.OptimizeID}");
				Directory.CreateDirectory (folder1);
				rep = Report.Load ("wad:Report/tso-setup.ftrep");
				source = new Dictionary<string, object> { ["Job"] = this };
				Hub.APIWrapper.Invoke (source);
				rep.View = Report.EView.Render;
				rep.Source = source;
				var s = IsBoost ? $"setup{n + 1}.html" : "setup.html";
				try { using (var w = new HTMLWriter (folder1 + "\\" + s)) rep.Render (w); }
				catch { }
				if (!IsBoost) 
					SaveXML (folder1 + "\\setup.xml", n);

				foreach (var d in Data) {
					var p = d.Part;
					var bm = p.BendTech.BMachine;
					var index = p.BendTech.Setups.IndexOf (a => a.OptimizeID == setup.OptimizeID);
					if (index == -1) continue;
					// A part with a single setup passes -1 instead of its position to code and
					// report generation.
					if (p.BendTech.Setups.Count <= 1)
						index = -1;

					var f = folder1 + "\\" + Path.GetFileName (d.OriginalFile);
					p.SaveFX (f);
					var c = Path.ChangeExtension (f, bm.NCExtension);
					ProgOutput.GenBendCode (p, c, null, index);
					// The NC path comes from the part's CodeFileName entry when present; otherwise
					// the saved part path is recorded.
					if (p.Info.Dict.ContainsKey ("CodeFileName"))
						d.NCFile = p.Info.Dict ["CodeFileName"];
					else
						d.NCFile = f;
					var outputs = p.BendTech.Settings.Outputs;
					var reportName = p.Info.DisplayName ?? p.Info.RootFileName;
					var reportFile = Path.Combine (folder1, reportName);

					var _output = ProgOutput.GenBendReport (p, index, reportFile, Sheaf.ERepFormat.HTML);
					d.SetupFile = _output?.OutputFile;
					if (IsBoost)
						// copy to aegis
						p.Info.NotifyPartSaved (false, true);
					progress.Invoke (++done / total);
				}
			}
			SaveXML (folder0 + "\\summary.xml", -1);

			if (!IsBoost)
				AuCurl.Save (this, Filename);
			else {
				var f = Boost.Out;
				// The header records the setup count and a completed flag. Flush runs before
				// CallMediator so the values are written first.
				f ["Header"].Set ("SetupCount", Setups.Length).Set ("Completed", 1);
				f.Set ("SummaryReport", folder0 + "\\summary.html");
				f.Set ("Summary", folder0 + "\\summary.xml");
				for (int n = 0; n < Setups.Length; n++) {
					var setup = Setups [n];
					f [$"Setup {n + 1}"].Set ("Report", $"{folder0}\\setup{n + 1}.html");
					// The setup ID is set on the setup section.
					f [$"Setup {n + 1}"].Set ("SetupID", $"TSOSetup{setup.OptimizeID}");
				}
				f.Flush ();
				Boost.CallMediator ();
			}
			RepIndex = 0;
		}

		/// <summary>
		/// The tool section is always written. The part list and the before/after counts need
		/// Study, which Optimize sets. In testing mode a fixed timestamp and bare file names are
		/// used.
		/// </summary>
		public void SaveXML (string file, int nSetup, string heading = "TSOSummary") {
			var doc = XDoc.Make ();
			var st = Study;
			doc.Push (heading);
			if (st != null) {
				var date = BA.Testing ? new DateTime (2019, 1, 1) : DateTime.Now;
				doc.Set ("Filename", Filename).Set ("PartCount", Data.Count).Set ("BendCount", BendCount).Set ("Processed", date.ToString ("s"));
				doc.Push ("Before").Set ("Setups", st [0]).Set ("Stations", st [2]).Set ("ToolPieces", st [4]).Pop ();
				doc.Push ("After").Set ("Setups", st [1]).Set ("Stations", st [3]).Set ("ToolPieces", st [5]).Pop ();

				doc.Push ("Parts");
				var parts = GetParts (nSetup);
				for (int i = 0; i < parts.Count; i++) {
					var p = parts [i].Part;
					var f = p.Info.FileName;
					if (BA.Testing)
						f = Path.GetFileName (f);
					doc.Push ("Part").Set ("Index", i + 1).Set ("Filename", f);
					doc.Set ("Size", p.Model.Bound.Size.ToS (0)).Set ("Bends", p.BendTech.Ops.Count);
					doc.Set ("Setup", p.BendTech.Setups.Select (a => a.OptimizeID).Sorted ().ToCSV ());
					if (!parts [i].NCFile.IsBlank ())
						doc.Set ("NCFile", parts [i].NCFile);
					if (!parts [i].SetupFile.IsBlank ()) {
						doc.Set ("SetupFile", parts [i].SetupFile);
					}
					doc.Pop ();
				}
				doc.Pop ();
			}
			var ttd = GetTools (nSetup);
			doc.Push ("Tools");
			for (int i = 0; i < ttd.Count; i++) {
				var t = ttd [i];
				float line;
				// TotalLength sums quantity times length, so 2 pieces of 500 plus 1 of 800 give
				// 1800.
				var q = t.Pieces.Sum (p => p.Qty);
				line = t.Pieces.Sum (p => p.Qty * p.Length);
				doc.Push ("Tool").Set ("Index", i + 1).Set ("Name", t.Tool.Name).Set ("TotalLength", line);
				doc.Set ("Pieces", q).Set ("OrderNo", t.Tool.OrderNo);
				doc.Push ("Pieces");
				for (int j = 0; j < t.Pieces.Count; j++) {
					var cp = t.Pieces [j];
					doc.Push ("Piece").Set ("Index", j + 1).Set ("Length", cp.Length).Set ("WZGArt", cp.WZGArt);
					doc.Set ("Qty", cp.Qty).Set ("OrderNo", cp.OrderNo).Pop ();
				}
				doc.Pop ().Pop ();
			}
			// These two pops close Tools and then the heading element.
			doc.Pop ();
			doc.Pop ();
			File.WriteAllText (file, doc.ToString ());
		}

		#endregion

		/// <summary>
		/// Every mount counts as one station and adds its piece count.
		/// </summary>
		private static void count_stats (out int cSetups, out int cMounts, out int cPieces, ref List<BendSetup> setups) {
			cSetups = cMounts = cPieces = 0;
			foreach (var setup in setups) {
				cSetups++;
				foreach (var mount in setup.Mounts) {
					cMounts++;
					cPieces += mount.Pieces.Count;
				}
			}
		}
		public class PartData {
			public string OriginalFile;
			public string NCFile;
			public string SetupFile;
			public DateTime TStamp;
			public bool Skipped;
			public string Name => Part.DisplayName;
			public int[] SetupIDs => Part.BendTech.Setups.Select (a => a.OptimizeID).ToArray ();
			bool? _corrected;
			public bool Corrected {
				get {
					if (_corrected == null) {
						// Setting false before touching Part matters, because the Part getter
						// reads Corrected; without it the two getters would call each other
						// endlessly. This also caches the result, so the archive is read at most
						// once.
						_corrected = false;
						try {
							// Looks for a .beldavex archive beside the part file; when it updates
							// the bend data, the part counts as corrected. Any failure leaves it
							// false.
							var py = Path.ChangeExtension (OriginalFile, ".beldavex");
							if (py.IsFile ()) {
								using (var stream = File.OpenRead (py)) {
									using (ZipArchive zip = new ZipArchive (stream)) {
										var ur = new BeldavexReader (Part.BendTech, zip);
										if (ur.Update () == BeldavexReader.EStatus.OK)
											_corrected = true;
									}
								}
							}
						} catch { }
					}
					return _corrected.Value;
				}
			}

			Part _part;
			public Part Part {
				get {
					if (_part == null) {
						// Loaded from OriginalFile on first access. Reading Corrected afterwards
						// makes sure any archive correction is applied before the part is first
						// returned.
						_part = FX.TryLoadPart (OriginalFile);
					}
					var _ = Corrected;
					return _part;
				}
				set => _part = value;
			}

		}

		/// <summary>
		/// Created on first access with defaults, which copy input parts.
		/// </summary>
		public TSOSettings Settings => mSettings ??= new();
		public class TSOSettings {
			public bool CopyPartsToInput = true;
		}
	}
}
