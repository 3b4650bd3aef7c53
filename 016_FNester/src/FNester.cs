/*
 * Runs a nesting job from the command line. Main sets the culture and hooks assembly resolution so
 * three library assemblies load from length-prefixed, deflate-compressed embedded resources, then
 * hands the arguments on. Init registers a stream locator that serves .curl and .txt files from
 * resources in the same format, before FX.Init runs. Process acts only on "metacam" plus an
 * existing file: an INI with a Header, numbered Sheet and Part sections. That file is nested and
 * its patterns are written to output.ini beside it.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Flux;

namespace FNester {
	//=====================================================================================
	class Program {

		static void Main(string[] args) {
			// The invariant culture makes numbers read from and written to the INI files use a dot
			// as the decimal separator, whatever the machine's locale.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			// The library calls sit in Go rather than Main, so this hook is in place before those
			// assemblies are first needed.
			AppDomain.CurrentDomain.AssemblyResolve+= LibResolve;
			 
			Go(args);
		}

		//-------------------------------------------
		static void Go(string[] args) {

			FluxNester.Init();
			
			FluxNester.Process(args);
		}

		//-------------------------------------
		static Assembly LibResolve(object sender, ResolveEventArgs args) {
			string name= args.Name.ToLower();
			string aszRes= null;
			// Names are matched by lowercased prefix of the full assembly name, so version and
			// culture suffixes are ignored. Other names get null and fail as usual.
			if (name.StartsWith("flux.core")) aszRes= "FNester.Res.C";else
			if (name.StartsWith("flux.base")) aszRes= "FNester.Res.B";else
			if (name.StartsWith("locking.api")) aszRes= "FNester.Res.L";

			if (aszRes!=null) {
				Stream stm= Assembly.GetExecutingAssembly().GetManifestResourceStream(aszRes);
				// The resource layout is a four-byte length of the uncompressed data, then raw
				// deflate data. The loop repeats because Read may return fewer bytes than asked,
				// and it stops at n bytes or at the end of the stream.
				int n= (new BinaryReader(stm)).ReadInt32();
				byte[] buf= new byte[n];
				DeflateStream dstm= new DeflateStream(stm, CompressionMode.Decompress);
				int r= 0, k;
				while (r<n && (k= dstm.Read(buf, r, n-r))>0) r+= k;

				Assembly assy= Assembly.Load(buf);
				stm.Dispose();
				return assy;
			}
			return null;
		}
	} //Program


	//=====================================================================================
	class FluxNester {

		//-------------------------------------
		public static  void Init() {
			// The locator is added before FX.Init, so it is already in place for any file opened
			// during that call.
			BA.AddStmLocator(new CustomStmLocator());

			FX.Init(true, true, true);
			Console.WriteLine("Flux Nester V7.19 - using Flux.Core {0}", FX.Version);
		}

		//-------------------------------------
		public static  void Process(string[] args) {
			// Any other argument shape does nothing beyond printing the banner.
			if (args.Length==2 && args[0]=="metacam" && File.Exists(args[1])) {
				ProcessMCAMNest(args[1]);
			}
		}

		//-------------------------------------
		static  void ProcessMCAMNest(string infile) {
			IniFile ini= new IniFile(infile, "Header");
			int nSheets= ini.GetN("Sheets");
			int nParts= ini.GetN("Parts");
			ECorner startCorner= (ECorner)ini.GetN("StartCorner", 0);
			// Material, thickness and machine are fixed here, not read from the input file.
			CutConfig cut= new CutConfig("1.0038", 1.5, new CutMachine(), Sheaf.EFilm.None, Sheaf.ETreatment.None);
			NestJob job= new NestJob("", cut) {Filename= infile, StartCorner= startCorner };

			for (int i= 1; i<=nSheets; i++) {
				// Sections are numbered from 1, so Sheets=2 reads Sheet1 and Sheet2. Setting
				// Section redirects the following Get calls.
				ini.Section= "Sheet"+i;
				job.Sheets.Add(new NestSheet() {
					Size=       new Size2(ini.GetS("Size")), 
					Margin=     new Margin2(ini.GetS("Margin")), 
					Qty=        ini.GetN("Quantity"), 
					Priority=   ini.GetN("Priority", 0),
					Grain=      (EGrain)ini.GetN("Grain", 0),
				});
			}

			bool checkForDuplicates= false;
			for (int i= 1; i<=nParts; i++) {
				ini.Section= "Part"+i;
				NestPart nestPart= job.CheckAndAddPart(ini.GetS("Filename"), checkForDuplicates).part;
				nestPart.FromMetaCAM=    true;
				nestPart.Rotate=         GetRotate(ini.GetN("Rotate"));
				nestPart.Name=           ini.GetS("Name");
				nestPart.Priority= 		ini.GetN("Priority", 0);
				nestPart.Group=          ini.GetN("Group", 0);
				// A missing or zero Priority is stored as int.MaxValue rather than 0.
				if (nestPart.Priority==0) nestPart.Priority= int.MaxValue;
				nestPart.Commonline=     ini.GetN("Commonline", 0)==1;
				nestPart.FFNestKerfWidth=ini.GetF("KerfWidth");
				int nqty=			ini.GetN("Quantity");
				// Filler parts are optional, others are required. For example, Quantity=5 with
				// Filler=0 gives Min 5 and Max 5, and Filler=1 gives Min 0 and Max 5.
				nestPart.Quantity.Min=	ini.GetN("Filler")==0 ? nqty : 0;
				nestPart.Quantity.Max=	nqty;
				nestPart.Grain=          (EGrain)ini.GetN("Grain", 0);

				//hide any tooling layers - essentially as chain or line use only...
				foreach (Layer2 lay in nestPart.Part.Dwg.Layers) {
					if (lay.Name=="Tooling") lay.Use= Layer2.EUse.Tooling;
				}

				// Bridge is read from the first Part section only and doubled, so Bridge=1.5 sets
				// job.Bridge to 3.
				if (i==1) job.Bridge= ini.GetF("Bridge")*2;
			}

			job.DoNesting();

			// output.ini goes in the input file's folder, replacing any existing file of that
			// name.
			StreamWriter sw= new StreamWriter(Path.Combine(Path.GetDirectoryName(infile), "output.ini"));
			sw.WriteLine("[Header]\r\n"+
				"Patterns={0}", job.Patterns.Count);
			for (int i= 0; i<job.Patterns.Count; i++) {
				NestPattern pat= job.Patterns[i];

				// Pattern sections are numbered from 1, while Sheet is the value IndexOf returns
				// for job.Sheets, which counts from 0.
				sw.WriteLine("\r\n"+
					"[Pattern{0}]\r\n"+
					"Quantity={1}\r\n"+ 
					"Cells={2}\r\n"+ 
					"Sheet={3}",
					i+1, pat.Qty, pat.Elements.Count, job.Sheets.IndexOf(pat.Sheet));

				for (int j= 0; j<pat.Elements.Count; j++) {
					NestInsert ni= pat.Elements[j];
						// Each cell gives the part index, the insertion point, the angle, then
						// column and row counts with their pitches.
						sw.WriteLine("Cell{0}={1},{2},{3}, {4}, {5},{6}, {7},{8}",
						j+1, ni.Part.Index, ni.Pt0.X, ni.Pt0.Y, ni.Angle, ni.Cols, ni.Rows, ni.ColPitch, ni.RowPitch);
				}
			}
			sw.Close();

			Console.WriteLine();
		}

		//-------------------------------------
		static NestPart.ERotationConstraints GetRotate(int nMetaCAMRotation) {
			// Rotation steps map by threshold, e.g. 45 gives Free, 90 gives D90, 270 gives D180,
			// and 360 or more gives D360 (no rotation).
			if (nMetaCAMRotation<90) return NestPart.ERotationConstraints.Free;
			if (nMetaCAMRotation<180) return NestPart.ERotationConstraints.D90;
			if (nMetaCAMRotation<360) return NestPart.ERotationConstraints.D180;
			return NestPart.ERotationConstraints.D360;
		}

		//-------------------------------------
		static  void Fatal(string fmt, params object[] args) {
			// Prints the formatted message, then ends the process with exit code -1.
			Console.WriteLine(fmt, args);
			Environment.Exit(-1);
		}

	} //FluxNester


	//=====================================================================================
	class CustomStmLocator:  IStmLocator {

		//---------------------------------------
		public Stream Open(string filename, FileAccess access) {
			filename= filename.ToLower();
			// Names with these prefixes are declined at once, returning null without logging.
			if (filename.StartsWith("home:")) return null;
			if (filename.StartsWith("wad:lang")) return null;
				if (filename.EndsWith(".curl") || filename.EndsWith(".txt")) {
				// Only the lowercased file name is kept, so "Dir/A.curl" looks up resource
				// "FNester.Res.a.curl".
				string aszRes= "FNester.Res."+Path.GetFileName(filename);
				Stream stm= Assembly.GetExecutingAssembly().GetManifestResourceStream(aszRes);
				if (stm!=null) {
					// read the length information, then ...
					int nBytes= (new BinaryReader(stm)).ReadInt32();
					byte[] ab= new byte[nBytes];
					DeflateStream dstm= new DeflateStream(stm, CompressionMode.Decompress);
					int r= 0, k;
					while (r<nBytes && (k= dstm.Read(ab, r, nBytes-r))>0) r+= k;
					// If the stream ends early, the tail of the buffer stays zero-filled.
					return new MemoryStream(ab);
				}
			}
		
			// Reached for other extensions or when no matching resource exists.
			Log.OutL("Returned null");
			return null;
		}

		//-----------------------------------
		public int Priority {
			get {
				return 1;
			}
		}

		//-----------------------------------
		public string Prefix {
			get {
				return "";
			}
		}

		//-----------------------------------
		public IEnumerable<string> EnumFiles(string spec) {
			// Enumeration and timestamps are unsupported, so only direct Open calls are served.
			throw new NotSupportedException();
		}

		//-----------------------------------
		public IList<string> EnumFolders(string spec) {
			throw new NotSupportedException();
		}

		//-----------------------------------
		public DateTime? GetTime(string name) {
			throw new NotSupportedException();
		}

		//-----------------------------------
		public void Dispose() {
		}
	}
}
