/*
 * Supports API start-up. ResBinder handles assembly requests the runtime cannot satisfy, building
 * assemblies from resources in the executing assembly or loading them from files next to the
 * application, and caches each one under its lowercase full name. Library's static constructor
 * binds ResBinder, so resource names are prefixed with Library's namespace. DoInit sets global
 * flags and environment variables, points delegates on Flux.Hub and Flux.BCellTech at this file's
 * wrapping, NC-generation and formatting methods, checks the licence for API use and then starts
 * Sys. APIException carries an EResult code, Geo forwards to Flux.Geo, and FBoost.E numbers the
 * simulator's error codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Flux.Internal
{
	internal static class ResBinder
	{
		/// <summary>
		/// Type whose namespace, followed by ".Res.", prefixes every embedded resource name; it
		/// must be bound before the first resolve.
		/// </summary>
		private static Type sRefType;
		/// <summary>
		/// Cache of loaded assemblies keyed by the lowercase requested name, shared by both resolve
		/// paths.
		/// </summary>
		private static readonly Dictionary<string,Assembly> sAssy = new();
		private static Assembly sHoops;

		public static void Bind ( Type type ) => sRefType = type;

		/// <summary>
		/// The handler is registered once, when the type is first used. Satellite ".resources"
		/// requests return null at once, and any exception in the body also yields null.
		/// </summary>
		static ResBinder () => AppDomain.CurrentDomain.AssemblyResolve += ( x, y ) =>
		{
			if ( y.Name.Contains(".resources,") )
				return null;

			// Create decryption function...
			Func<string,byte[],byte[]> decrypt = ( str, arr ) =>
			{
				// The seed comes from the final 16 characters of the requested name, reversed and
				// parsed as hexadecimal. A name whose tail is not hex makes Parse throw, which the
				// outer catch turns into null.
				var seed = ulong.Parse(
					s: new string(str.Reverse().Take(16).ToArray()),
					style: NumberStyles.AllowHexSpecifier,
					provider: CultureInfo.InvariantCulture.NumberFormat
				);

				var key = BitConverter.GetBytes(seed);
				var bs = new List<byte>();

				// Each character of the name is XORed with the 8 seed bytes in turn.
				for ( var i = 0 ; i < str.Length ; ++i )
				{
					var b = (byte) str[i];
					b ^= key[i % key.Length];
					bs.Add(b);
				}

				// When arr has bytes, the result is XORed with arr repeating, and arr is then
				// appended, so the key is as long as the name plus arr.
				if ( arr is not null && arr.Length > 0 )
				{
					for ( var i = 0 ; i < bs.Count ; ++i )
						bs[i] ^= arr[i % arr.Length];

					bs.AddRange(arr);
				}

				return bs.ToArray();
			};

			try
			{
				var nm = sRefType.Namespace + ".Res.";
				var assy = Assembly.GetExecutingAssembly();
				var name = y.Name.ToLower();
				string rn = null;
				
				// Assemblies already built are returned from the cache before any resource is
				// read.
				if ( sAssy.TryGetValue(name, out var ass) )
					return ass;

				// Convert short to long assembly name...
				if ( name.StartsWith("flux.core,") ) rn = "C";
				if ( name.StartsWith("flux.ui,") ) rn = "U";
				if ( name.StartsWith("flux.base,") ) rn = "B";
				if ( name.StartsWith("aegis.api,") ) rn = "H";

				// Requests for "aegis.api" use a two-resource scheme: resource "H" supplies bytes
				// that feed the key, and a second resource holds the payload.
				if ( rn == "H" )
				{
					byte[] enc;

					using ( var str = assy.GetManifestResourceStream(nm+"H") )
					using ( var ms = new MemoryStream() )
					{
						str.CopyTo(ms);
						enc = ms.ToArray();
					}

					var ekey = decrypt(y.Name, enc);

					// The payload's resource suffix is the first two uppercase letters of the
					// requested name. If fewer than two exist, the first two characters are used,
					// uppercased.
					var id = new string(y.Name
						.Where(ch => char.IsUpper(ch))
						.Take(2)
						.ToArray()
					);

					if ( id.Length < 2 )
					{
						id = new string(y.Name
							.Take(2)
							.Select(ch => char.ToUpper(ch))
							.ToArray()
						);
					}

					var data = new byte[ ekey.Length ];

					using ( var str = assy.GetManifestResourceStream(nm+id) )
					{
						if ( str is null )
							return null;

						var msd = new MemoryStream();

						// The first 8 bytes of the payload resource are skipped.
						str.Read(data, 0, 8); // Ignore junk

						// Data is read in chunks the length of the key. Each byte is XORed with
						// the key byte at the same offset within the chunk, so the key index
						// restarts with each Read.
						while ( true )
						{
							var c = str.Read(data, 0, data.Length);
							if ( c == 0 ) break;

							for ( var i = 0 ; i < c ; ++i )
								data[i] ^= ekey[i];

							msd.Write(data, 0, c);
						}

						var ass2 = Assembly.Load(msd.ToArray());
						return sAssy[name] = ass2;
					}
				}
				else if ( rn is not null )
				{
					using ( var str = assy.GetManifestResourceStream(nm+rn) )
					{
						var br = new BinaryReader(str);
						// The resource starts with an Int32, followed by deflate-compressed data.
						// The Int32 is passed to CopyTo as its buffer size.
						var sz = br.ReadInt32();
						var def = new DeflateStream(str, CompressionMode.Decompress);

						using ( var ms = new MemoryStream() )
						{
							def.CopyTo(ms, sz);
							var asm = Assembly.Load(ms.ToArray());
							return sAssy[name] = asm;
						}
					}
				}
				else return HoopsLibResolve(x, y);
			}
			catch ( Exception ) { }

			return null;
		};

		/// <summary>
		/// Fallback resolver. In developer mode "flux.hula64" is loaded once from the local file
		/// and kept in sHoops. Other names are served from the cache, or else probed in this order:
		/// &lt;dir&gt;/&lt;name&gt;.dll, &lt;dir&gt;/lib/&lt;name&gt;.dll,
		/// &lt;dir&gt;/&lt;name&gt;.exe.
		/// </summary>
		private static Assembly HoopsLibResolve ( object sender, ResolveEventArgs args )
		{
			var name = args.Name.ToLower();

			if ( name.StartsWith("flux.hula64,") && BA.DeveloperMC )
			{
				if ( sHoops is not null )
					return sHoops;

				return sHoops = Assembly.LoadFrom(BA.GetLocalFile("Flux.hula64.dll"));
			}

			if ( sAssy.ContainsKey(name) )
				return sAssy[name];

			// nameBits[0] is the simple name before the first comma, such as "foo" for "foo,
			// Version=…".
			var nameBits = name.Split(',');
			var dir = BA.GetLocalFile("");

			for ( var i = 0 ; i < 3 ; ++i )
			{
				var folder = "";

				switch ( i )
				{
					case 0: folder = Path.Combine(dir, nameBits[0]+".dll"); break;
					case 1: folder = Path.Combine(dir, "lib", nameBits[0]+".dll"); break;
					case 2: folder = Path.Combine(dir, nameBits[0]+".exe"); break;
				}

				if ( File.Exists(folder) )
				{
					try
					{
						// A file that exists but fails to load moves on to the next candidate
						// instead of aborting.
						var a = Assembly.LoadFile(folder);
						return sAssy[name] = a;
					}
					catch { continue; }
				}
			}

			return null;
		}
	}
}

namespace Flux.API
{
	/// <summary>
	/// Exception thrown by most of the Flux API.
	/// </summary>
	public class APIException : Exception
	{
		/// <summary>
		/// The message is just the enum member's name.
		/// </summary>
		internal APIException ( EResult code ) :
			base(GetMessage(code)) => Code = code;

		internal APIException ( EResult code, Exception e ) :
			base(GetMessage(code), e) => Code = code;

		/// <summary>
		/// Converts an error code into a human-readable message.
		/// </summary>
		static string GetMessage ( EResult code ) => code.ToString();

		public override string ToString () => $"Flux API Exception: {Code}\n{StackTrace}";

		/// <summary>
		/// Error code of the exception.
		/// </summary>
		public EResult Code { get; }

		/// <summary>
		/// File where the error occurred, if applicable.
		/// </summary>
		public string File { get; internal set; }
	}

	/// <summary>
	/// Performs global EvriRioAPI initialization
	/// </summary>
	public static class Library
	{
		/// <summary>
		/// Initializes EvriRio API; normally not required when writing a macro.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static void Init ( ELib flags ) => Init(flags, null, null);

		/// <summary>
		/// Initializes EvriRio API outside of the normal EvriRio process.
		/// </summary>
		/// <param name="win">Owner WPF window.</param>
		/// <param name="datapath">EvriRio configuration path, comma sep. CSV</param>
		[MethodImpl(MethodImplOptions.NoOptimization)]
		public static void Init ( ELib flags, object win, string datapath ) => DoInit(flags, win, datapath);

		/// <summary>
		/// Bit 64 of flags sets FX.IsApi. The environment variables are set only when neither
		/// FluxApp nor FluxTest is given, IsApi is off and FLUXAPI_FLAVOR is still unset; any
		/// existing FLUXAPI_FLAVOR value is never replaced.
		/// </summary>
		static void DoInit ( ELib flags, object win, string datapath )
		{
			FX.IsApi = ((int)flags & 64) > 0;

			if ( (flags & (ELib.FluxApp|ELib.FluxTest)) == 0 && !FX.IsApi && Environment.GetEnvironmentVariable("FLUXAPI_FLAVOR").IsBlank() )
			{
				var flavor = Flux.BA.DeveloperMC ? EFlavor.Dev : EFlavor.Flux;

				if ( !datapath.IsBlank() )
					Environment.SetEnvironmentVariable("FLUXSDK_DATA", datapath);

				Environment.SetEnvironmentVariable("FLUXAPI_FLAVOR", flavor.ToString());
			}

			// These delegates are wired before the licence check, so they stay assigned even when
			// NoLicense is thrown.
			Flux.Hub.APIWrapper = DoAPIWrap;
			Flux.Hub.MCBtoTXT = MCBReader.Convert;
			Flux.BCellTech.EINWriter = EINWriter.GenerateEIN;
			Flux.Hub.APIAssembly = typeof(Library).Assembly;
			Flux.Hub.GetPrintable = GetPrintable;
			Flux.Hub.GenerateNC = GenerateNC;

			if ( (flags & ELib.SDK) != 0 )
				FX.IsFluxSDK = true;

			// This check runs after the SDK check, so FluxApp, FluxTest, RightAngle, External or
			// Fennoza override SDK; for example, SDK|External leaves IsFluxSDK false.
			if ( (flags & (ELib.FluxApp|ELib.FluxTest|ELib.RightAngle|ELib.External|ELib.Fennoza)) != 0 )
				FX.IsFluxSDK = false;

			if ( FX.IsApi && !Permit.Valid )
				throw new APIException(EResult.NoLicense);

			Sys.Init(win as Window, flags, datapath);
		}

		/// <summary>
		/// Chooses a writer from post, matched without regard to case, and returns its output;
		/// unknown names return null. Both "cell5k" and "trumpfb23" use BNCWriter. "external"
		/// returns the part saved in FX format without a thumbnail.
		/// </summary>
		private static object GenerateNC ( object part, string post )
		{
			byte[] External ( Part ml )
			{
				var ms = new MemoryStream();
				ml.SaveFX(ms, ESaveFX.NoThumbnail);
				return ms.ToArray();
			}

			var apiPart = new Part((Flux.Part)part);

			return post.ToLower() switch
			{
				"accurpress" => new AccurpressWriter(apiPart.Q).Generate(),
				"telnevel" => new Telnevel(apiPart).Generate(),
				"cell5k" => new BNCWriter(apiPart).Generate(),
				"cincinnati" => new CincinnatiWriter(apiPart).Generate(),
				"cybelec" => new CybelecWriter(apiPart).Generate(),
				"esa" => new ESAWriter(apiPart).Generate(),
				"beldavex" => new BeldavexWriter(apiPart).Generate(),
				"komatsu" => new MCBWriter(apiPart).Generate(),
				"rallerix" => new RALLERIXWriter(apiPart).Generate(),
				"muratec" => new MuratecWriter(apiPart).Generate(),
				"safan" => new SafanWriter(apiPart).Generate(),
				"safanpbp" => new SafanPBPWriter(apiPart).Generate(),
				"trumpfb23" => new BNCWriter(apiPart).Generate(),
				"trumpfdlc" => new DLCWriter(apiPart).Generate(),
				"trumpfdld" => new ValdanoDLD(apiPart).Generate(),
				"delemdld" => new NonValdanoDLD(apiPart).Generate(),
				"gecco" => new GeccoWriter(apiPart).Generate(),
				"euromac" => new Euromac(apiPart).Generate(),
				"external" => External(apiPart),
				"lua" => new PlatformBendWriter(apiPart).Generate(),
				"bncx" => new BNCXWriter(apiPart).Generate(),
				_ => null,
			};
		}

		/// <summary>
		/// Formats Size3, Size2 or Margin2 to the given number of decimals; any other type gives
		/// null.
		/// </summary>
		private static string GetPrintable ( object data, int decimals )
		{
			if ( data is Flux.Size3 size3 )
				return size3.ToS(decimals);
			
			if ( data is Flux.Size2 size2 )
				return size2.ToS(decimals);
			
			if ( data is Flux.Margin2 margin2 )
				return margin2.ToS(decimals);

			return null;
		}

		/// <summary>
		/// Replaces internal objects with their API wrappers and leaves other values unchanged.
		/// Dictionaries are handled recursively, value by value. For a Type, only Flux.Part maps to
		/// the API Part type.
		/// </summary>
		private static object DoAPIWrap ( object src )
		{
			if ( src is Dictionary<string,object> dict )
			{
				// Keys are copied to a list first because assigning into the dictionary while
				// enumerating its Keys would throw.
				foreach ( var key in dict.Keys.ToList() )
					dict[key] = DoAPIWrap(dict[key]);

				// A "Sys" entry is always added, replacing any value already under that key.
				dict["Sys"] = new Sys();
				
				return dict;
			}

			if ( src is Flux.Part part )
				return new Part(part);

			if ( src is Flux.TSOBatch batch )
				return new TSOBatch(batch);

			if ( src is Type type )
			{
				if ( type.FullName == "Flux.Part" )
					return typeof(Part);
			}

			if ( src is Flux.Layout layout )
				return new Layout(layout);

			if ( src is Flux.NestJob job )
				return new NestJob(job);

			return src;
		}

		/// <summary>
		/// Loads the metadata from a part FX file.
		/// </summary>
		public static void LoadMetadata ( string filename )
		{
			// Checks run in order: an invalid name is reported as BadFilename, a missing file as
			// FileNotFound, and unparseable contents as InvalidFile. Each exception carries the
			// filename. The parsed metadata itself is not returned.
			if ( !FX.IsFilenameValid(filename, true) )
				throw new APIException(EResult.BadFilename) { File = filename };
			
			if ( !filename.IsFile() )
				throw new APIException(EResult.FileNotFound) { File = filename };

			using var fs = BA.OpenRead(filename);
			var meta = LoadMetadata(fs);

			if ( meta is null )
				throw new APIException(EResult.InvalidFile) { File = filename };
		}

		/// <summary>
		/// Loads the metadata from a part FX file stream.
		/// </summary>
		/// <param name="stream">.fx file stream</param>
		public static object LoadMetadata ( Stream stream )
		{
			// Any exception from AuCurl.Load is rethrown as IOError with the original as the inner
			// exception.
			try
			{
				return AuCurl.Load(stream);
			}
			catch ( Exception e )
			{
				throw new APIException(EResult.IOError, e);
			}
		}

		/// <summary>
		/// Binding here makes sure ResBinder knows its resource prefix before Library's members
		/// run.
		/// </summary>
		static Library () => Flux.Internal.ResBinder.Bind(typeof(Library));
	}

	/// <summary>
	/// Geometric functions
	/// </summary>
	public static class Geo
	{
		/// <summary>
		/// Minimum measurable distance
		/// </summary>
		public const double Delta = 0.001;

		/// <summary>
		/// Minimum measurable difference
		/// </summary>
		public const double Epsilon = 0.000001;

		/// <summary>
		/// π/2
		/// </summary>
		public const double HalfPI = Math.PI/2.0;

		/// <summary>
		/// π
		/// </summary>
		public const double PI = Math.PI;

		/// <summary>
		/// 2π
		/// </summary>
		public const double TwoPI = Math.PI*2.0;

		/// <summary>
		/// Arc sine
		/// </summary>
		public static double Asin ( double f )
			=> Flux.Geo.Asin(f);

		/// <summary>
		/// Convert sharp die opening to base die opening
		/// </summary>
		public static double ConvertVSharpToVBase ( double dieVSharp, double dieA, double dieR )
			=> Flux.Geo.ConvertVSharpToVBase(dieVSharp, dieA, dieR);

		/// <summary>
		/// Convert tangent-specified die opening to base die opening
		/// </summary>
		public static double ConvertVTangentToVBase ( double dieVSharp, double dieA, double dieR)
			=> Flux.Geo.ConvertVTangentToVBase(dieVSharp, dieA, dieR);

		/// <summary>
		/// Given inner radius of a bend, turn angle (in rad) and sheet
		/// thickness, calculate the total bend deduction (sum of the two
		/// bend allowances minus the distance of the two leg tips from
		/// the bend IP).
		/// </summary>
		/// <param name="rInner">Bend radius</param>
		/// <param name="turnAngle">Turn angle</param>
		/// <param name="thickness">Part thickness</param>
		/// <param name="kFactor">K-factor</param>
		/// <returns>Bend deduction</returns>
		public static double GetBendDeduction ( double rInner, double turnAngle, double thickness, double kFactor )
			=> Flux.Geo.GetBendDeduction(rInner, turnAngle, thickness, kFactor);

		/// <summary>
		/// Given inner radius of a bend, turn angle (in rad), sheet
		/// thickness, and bend deduction, calculate the K-factor of the bend.
		/// </summary>
		/// <param name="rInner">Bend radius</param>
		/// <param name="turnAngle">Turn angle</param>
		/// <param name="thickness">Part thickness</param>
		/// <param name="deduction">Bend deduction</param>
		/// <param name="isCustom">True if the calculation engine uses a custom formula</param>
		/// <returns>K-factor</returns>
		public static double GetKFactor ( double rInner, double turnAngle, double thickness, double deduction, bool isCustom=false)
			=> Flux.Geo.GetKFactor(rInner, turnAngle, thickness, deduction, isCustom);
	}

	/// <summary>
	/// Facade for the FluxBoost class
	/// </summary>
	public class FBoost
	{
		/// <summary>
		/// The error codes used in the simulator.
		/// </summary>
		public enum E
		{
			/// <summary>
			/// Numbering starts at 1, so each later member is one higher than the previous
			/// (CantLoadPart is 2). Inserting or reordering members changes the number of every
			/// member after that point.
			/// </summary>
			FileMissing = 1,
			CantLoadPart,
			CantConvertTo3D,
			BadWorkplace,
			BadMachineID,
			CantSwitchToBending,
			BadToolList,
			UnknownCommand,
			BadJobId,
			NoLicense,
			FlangeTooNarrow,
			BGSingle,
			ACBFlange,
			ACBOffRange,
			PunchMissing,
			PunchCrash,
			PunchDieCrash,
			PunchSpan,
			DieMissing,
			DieCrash,
			DieSpan,
			ACBHole,
			BGStroke,
			RamCrash,
			BendTooLong,
			BendTooAcute,
			ToolTooShort,
			BGMissing,
			BGPunchCrash,
			BGDieCrash,
			BGCrash,
			BendGuardCrash,
			PunchOverload,
			DieOverload,
			PunchProcess,
			SensorOnEdge,
			SensorsTooClose,
			BedCrash,
			MCOverload,
			FloorCrash,
			FrameCrash,
			BGPoor,
			BGVeryPoor,
			OverbendCrash,
			TippingBack,
			Fractured,
			SelfCrash,
			ACBReference,
			BGACBCrash,
			ACBCrash,
			ClampCrash,
			ToolNotClamped,
			BACrash,
			BAMissing,
			BAPoor,
			Other,
			NoMCLicense,
			NoBendLines,
			BadOpenGL,
			NoHemmingBar,
			DifferentMachines,
			NotReadyForTSO,
			ACBLaserCrash,
			ACBLengthLow,
			ACBLengthVeryLow,
			ACBOneLaserUsed,
			PartPartCrash,
			UJawCrash,
			LJawCrash,
			ENWCrash,
			ENWPlateCrash,
			BladeCrash,
			ZBWBladeCrash,
			TableCrash,
			NoGripper,
			SpanTooShort,
			ZBWTooShort,
			CFrameCrash,
			GripperOverrun,
			BGDisengaged,
			BladeOverload,
			JawOverload,
			ZBWFrameCrash,
			GripperCrash,
			GripLJCrash,
			GripUJCrash,
			GripENWCrash,
			RotorCrash,
			FGDisengaged,
			NoPlier,
			ZBWGaugingCrash,
			HornCrash,
			RotorSlip,
			ZBWOverrun,
			RotateOverflow,
			FGCrash,
			RFrameCrash,
			ErrOffCenter,
			PartTooThin,
			PartTooThick,
			PartTooSmall,
			ManualExtract,
			ENWCrashOverbend,
			ENWPlateCrashOverbend,
			UJawCrashOverbend,
			LJawCrashOverbend,
			SpanShort,
			ZBWShort,
			WeakGripper,
			WeakPlier,
			ReverseMove,
			WarnOffCenter,
			HoleNearFlex,
			AdapterGap,
			BGDieWingCrash,
			DieMissing2,
			PunchMissing2,
			DieProcess,
			DieExcess,
			PunchExcess,
			RobotPart,
			RobotFrame,
			RobotPunch,
			RobotDie,
			RobotCell,
			RobotTable,
			RobotRam,
			GripperPart,
			GripperFrame,
			GripperPunch,
			GripperDie,
			GripperCell,
			GripperTable,
			GripperRam,
			CellCell,
			CellFrame,
			CellRail,
			CellTable,
			GripperFloor,
			GripperRobot,
			GripperRegrip,
			PartRegrip,
			RobotRegrip,
			RegripRegrip,
			GripperDispenser,
			RobotDispenser,
			GripperWeak,
			RobotStroke,
			CupLeaking,
			ImpossibleIK,
			RGStnLeaking,
			DepositUnstable,
			GripperNearDie,
            CupNearHole,
            DepositNearRail,
            RGStnFlimsy,
            RobotACBLaser,
			GripperACBLaser,
            PunchOverhang,
            DieOverhang,
            SSCrash,
            SSBGCrash,
            HoleUnderJaw,
            RobotOverload,
            WidePunchOB,
            WideDieOB,
            BGSwivelUnit,
            OldBeldavex,
            PartChanged,
            SeqChanged,
			PartTooBig,
            GripperSelf,
            GripperDeposit,
            GripperDepositSim,
			/// <summary>
			/// Members added at the end leave the existing numbers unchanged.
			/// </summary>
			BendSkipped,
		}
	}
}
