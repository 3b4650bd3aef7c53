/*
 * A command-line tool loads a drawing, runs stitch-cut auto tooling on it at a given stitch
 * distance, and writes the covered entities and cut traces to a text file. Main takes args[1] as
 * input, args[2] as output and args[3] as the distance. Before the first FiberSequence call it
 * sets invariant culture, hooks assembly resolution and registers a stream locator, both of which
 * unpack length-prefixed deflate resources embedded in this assembly. FiberSequence keeps one
 * part, so Load, Process and Save must run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using Flux;
using System.Threading;
using System.IO;
using System.Reflection;

namespace FFSeq {
	class FiberSequence {
		Part mPart;

		public void Load(string dxf) {
			mPart = FX.LoadPart(dxf);
		}

		public void Process(double dist) {
			// CutTech is assigned before its Config is read on the next line.
			mPart.CutTech = new FlatTech(mPart, (CutMachine)Machine.Get(((int)EMachine.Connex500).ToString()));
			mPart.CutTech.Config.SettingsLaserCAM.StitchCutDist = (float)dist;

			LaserAutotooler tl = new LaserAutotooler(mPart);
			tl.DoTooling(ECutAuto.Stitch);
		}

		public void Save(string outfile) {
			try {
				File.Delete(outfile);
			} catch {} // Ignore file in use error
			AList<Entity2> ents = mPart.Dwg.Entities;
			// An entity is covered when a stitch cut takes it in.
			var covered = new HashSet<Entity2>(mPart.CutTech.AllSteps.OfType<StitchCut>().SelectMany(a=>a.E2Plines));
			using(new BlockTimer("Saving stitch cuts")) 
			using(StreamWriter writer = new StreamWriter(outfile)) {
				// The output holds a leading 1, the covered-entity count and their indices, then
				// the cut count and, per cut, its point count, one line per segment start and a
				// closing end-point line.
				writer.WriteLine(1);
				// This count equals the number of indices the loop below writes, since both test
				// the same set.
				writer.WriteLine(ents.Where(a=>covered.Contains(a)).Count());
				for(int i=0;i<ents.Count;i++)
					if(covered.Contains(ents[i]))
						writer.WriteLine(i);
				StitchCut[] cuts = mPart.CutTech.AllSteps.OfType<StitchCut>().ToArray();
				writer.WriteLine(cuts.Length);
				foreach(StitchCut sc in cuts) {
					Pline trace = sc.Trace;
					// Segments plus one, because the closing end point follows the segment lines:
					// a 3-segment trace writes 4.
					writer.WriteLine(trace.Count+1);
					// A trailing * goes on every other segment, starting with the first, so
					// segments 1 and 3 of 3 are marked.
					bool draw = true;
					foreach(Segment seg in trace.Segs) {
						string line;
						if(seg.IsCurved)
							line = string.Format("C,{0},{1},{2},{3},{4} {5}",seg.A.X, seg.A.Y, seg.Center.X, seg.Center.Y, seg.IsCCW?1:0, draw?"*":"");
						else  
							line = string.Format("L,{0},{1} {2}",seg.A.X, seg.A.Y, draw?"*":"");
						writer.WriteLine(line);
						draw = !draw;
					} // -foreach(Segment)
					// The closing point carries no * flag.
					writer.WriteLine("L,{0},{1}",trace.P2.X, trace.P2.Y);
				} // -foreach(StitchCut)
			} // -using(writer)
		} // -Save()
	} // -class

	class Program {
		static int Main(string[] args) {
			try {
				if(args.Length!=4) {
					Console.WriteLine("FFSeq Build 12. Fast Flux Sequencer for stitch cutting.");
					Console.WriteLine("Copyright (c) 2014-2015 Lanmetec. All rights reserved.");
					return -1;
				}
				// Save formats numbers with the current culture, so invariant culture keeps a dot
				// as the decimal separator.
				Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
				// The handler is registered before InnerInit.Init, so an assembly that fails to
				// load during Flux initialisation can be served from resources.
				AppDomain.CurrentDomain.AssemblyResolve += InnerInit.TLibResolve;
				InnerInit.Init();

				FiberSequence fs = new FiberSequence();
				fs.Load(args[1]);
				double dist;
				// An unparsable distance falls back to 50.
				if(!double.TryParse(args[3], out dist))
					dist = 50;
				fs.Process(dist);
				fs.Save(args[2]);
			}
			catch(Exception x) {
				// Any failure shows a dialog and returns -1, the same code as a wrong argument
				// count.
				MessageBox.Show(x.ToString());
				return -1;
			}
			return 0;
		}
	}

	class CustomStmLocator : IStmLocator {
		public int Priority { 
			get { return 1; }
		}

		public IList<string> Enum(string spec) {
			return new List<string>();
		}

		public string Prefix {
			get { return ""; }
		}

		public IEnumerable<string> EnumFiles(string spec) {
			return Enum(spec);
		}

		public IList<string> EnumFolders(string spec) {
			return new List<string>();
		}

		public void Dispose() {
		}

		public DateTime? GetTime(string name) {
			return null;
		}

		/// <summary>
		/// The name is lowercased, and only .curl or .txt names are mapped, by file name alone, to
		/// an embedded resource.
		/// </summary>
		public Stream Open(string filename, FileAccess access) {
			filename = filename.ToLower();
			if(filename.StartsWith("home:"))
				return null;
			else if(filename.StartsWith("wad:lang"))
				return null;
			else if(filename.EndsWith(".curl") || filename.EndsWith(".txt")) {
				string resName = "FFSeq.Res."+Path.GetFileName(filename);
				Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName);
				if(res != null) {
					BinaryReader reader = new BinaryReader(res);
					byte[] data = new byte[reader.ReadInt32()];
					System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(res, System.IO.Compression.CompressionMode.Decompress);
					int got = 0, n;
					// Read may return fewer bytes than asked, so this loops until the declared
					// length or the stream ends, leaving any unread bytes zero.
					while(got < data.Length && (n = ds.Read(data, got, data.Length-got)) > 0)
						got += n;
					return new MemoryStream(data);
				}
			}
			Flux.Log.OutL("Returned null");
			return null;
		}
	}
	
	class InnerInit {
		public static void Init() {
			FX.AddStmLocator(new CustomStmLocator());
			FX.Init(true, true);
		}

		/// <summary>
		/// Only names starting with flux.core are served. Returning null for the rest lets normal
		/// resolution go on failing.
		/// </summary>
		internal static Assembly TLibResolve(Object sender, ResolveEventArgs args) {
			string asmName = args.Name.ToLower();
			string res=null;

			if(asmName.StartsWith("flux.core"))
				res = "C";

			if(res != null) {
				using(Stream res_stm = Assembly.GetExecutingAssembly().GetManifestResourceStream("FFSeq.Res."+res)) {
					BinaryReader binres = new BinaryReader(res_stm);
					int size = binres.ReadInt32();
					byte[] data = new byte[size];
					System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(res_stm, System.IO.Compression.CompressionMode.Decompress);
					int got = 0, n;
					while(got < data.Length && (n = ds.Read(data, got, data.Length-got)) > 0)
						got += n;
					return Assembly.Load(data);
				}
			}
			else
				return null;
		}

	}
}
