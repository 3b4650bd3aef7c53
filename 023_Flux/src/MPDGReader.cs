
/*
 * Builds a Part from a PDGFX drawing, first converting a .PDG file into a temporary PDGFX file
 * when given one. LoadPart checks the header, then dispatches on record codes until the end code.
 * Each record goes to a loader that adds layers, entities, sheet data or cutting operations to the
 * shared mPart and mDwg. Punch and pline-cut records attach to the entity added just before them,
 * so record order matters. After loading, PurgeUnnecessary drops special-layer entities and unused
 * layers.
 */
using Flux.Hula;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace Flux
{
	public partial class MPDGReader : MReader
	{
		/// <summary>
		/// Numbers the temporary files, so the first conversion writes 1.pdgfx in the temp folder.
		/// </summary>
		static int sTempFileCount = 0;

		Part mPart;
		Drawing2 mDwg;


		public MPDGReader( string file ) : base( file ) { }


		private E2Point LoadE2Point()
		{
			var laye = mDwg.Layers[ N ];
			return new E2Point( Pt2 ) { Layer = laye };
		}

		private Layer2 LoadLayer2()
		{
			var l = new Layer2( SW, Clr, ELType.Solid, Layer2.EUse.Unknown );
			if( l.Color == Color32.White ) l.Color = Color32.Black;   // HACK: always draw in black on white background

			_ = N;
			l.Visible = B;
			l.Locked = B; // locked states are fake but read from file
			return l;
		}

		private PTurret LoadTurret()
		{
			var tbms = mPart.CutTech?.Config.Machine;
			if( tbms == null ) return null;  // PDG 107 sometimes sets cutTech but not Machine

			var t = new PTurret { Mac = mPart.CutTech.Config.Machine };
			var rt = t.Mac.Punch;

			// Loops over mount records: code 30 adds a mount, 32 ends the turret, and any other
			// code goes to Throw with a damaged-file message.
			while( true )
				switch( N )
				{
					case 32: return t;
					case 30:
						var code = N.ToString();
						// FirstOrDefault leaves Station null when no station in the machine's
						// punch has this code.
						var m = new PMount { Station = rt.Stations.FirstOrDefault( a => a.Code == code ) };
						m.Tool = LoadTool();
						m.Angle = D;
						m.IsFixed = B;
						m.IsUsed = B;
						t.Mounts.Add( m );
						break;
					default: Throw( "Damaged File" ); break;
				}
		}

		private void LoadPartInfo()
		{
			var i = mPart.Info;
			_ = N;
			i.Name = SW;
			i.Comments = SW;
			i.Dict[ "Asembly" ] = SW;
			i.Dict[ "Author" ] = SW;
			_ = D;
			_ = D;
		}
		private void LoadPartOrgInfo()
		{
			_ = N;
			_ = N;
			_ = Pt2;
			_ = N;
		}

		private Estimates LoadEstimate()
		{
			var e = new Estimates();
			// Fills estimate slots 0 through 23 in EST order.
			for( int i = 0; i < 24; i++ )
				e[ (EST)i ] = N;
			return e;
		}

		private FlatTech LoadSheetData()
		{
			var s = new FlatTech( mPart.Dwg, new CutConfig( mPart.MatlName, mPart.Thickness, Machine.Get( N.ToString() ) as CutMachine, Sheaf.EFilm.None, Sheaf.ETreatment.None ) );
			_ = N;
			mPart.MatlName = SW;
			mPart.Thickness = D;
			var sz = new Size2( D, D );
			var mg = new Margin2( D, D, D, D );

			var frames = new List<double>();
			int frameRows;
			var frames85 = new List<List<double>>();
			N.Times( () => frames.Add( D ) );
			frameRows = N;
			var frameCols = N;
			// The grid holds frameRows times frameCols values, row by row, so 2 rows of 3 columns
			// take 6 values.
			for( int nRow = 0; nRow < frameRows; nRow++ )
			{
				var ls = new List<double>();
				for( int nCol = 0; nCol < frameCols; nCol++ )
					ls.Add( D );
				frames85.Add( ls );
			}

			var repopos = new List<Point2>();
			N.Times( () => repopos.Add( Pt2 ) );
			var MachineOrigin = Pt2;
			var flip = ( FlatTech.EFlip ) N16;
			var headType = N16;
			s.HeadType = N16;
			// The four flags come in this fixed order, and each true one ORs one more bit into
			// Flags.
			if( B ) s.Flags |= FlatTech.EFlagsMCAM.SkipClampCheck;
			if( B ) s.Flags |= FlatTech.EFlagsMCAM.SkipOvertravelCheck;
			if( B ) s.Flags |= FlatTech.EFlagsMCAM.DontAutomoveClamp;
			if( B ) s.Flags |= FlatTech.EFlagsMCAM.NoProgrammedClampMove;

			double ClampPaddingToUse;
			ClampPaddingToUse = D;
			return s;
		}

		private E2Bendline LoadBendLine()
		{
			var srt = Pt2;
			var end = Pt2;
			var radius = D;
			var manual = D;
			var angle = D;
			var kFactor = D;
			_ = N16;
			var facing = N16;
			var type = N16;

			// The stored angle becomes its supplement, signed by facing: an angle of π/2 gives
			// +π/2 with facing 0 and −π/2 with any other facing.
			var r = new E2Bendline( new[] { srt, end }, (Math.PI - angle) * ( facing == 0 ? 1 : -1 ), radius, manual, double.NaN ) { KFactor = kFactor };
			// Only types above 1 set the bump count.
			if( type > 1 ) r.BumpCount = type;
			return r;
		}

		private E2Pline LoadE2Pline()
		{
			var pl = new Pline();
			var lyr = mDwg.Layers[ N ];
			var open = B;
			var nSegments = N;

			nSegments.Times(() =>
			{
				var p1 = Pt2;
				var p2 = Pt2;
				var bt = N;
				// Bit 2 replaces everything built so far with a circle centred at p2 through p1.
				// Bit 1 adds an arc through p1 and p2 whose last argument is true only when bit
				// 0x10 is clear, so bt = 0x11 gives false. Otherwise p1 is added as a plain
				// vertex.
				if( ( bt & 2 ) != 0 )
					pl = Pline.MakeCircle(p2, p2.DistTo(p1));
				else if((bt & 1) != 0 )
					pl.Add(p1, p2, ( bt & 0x10 ) == 0);
				else
					pl.Add(p1);
			});
			// IsClosed is set only when the open flag is false, and it is never cleared here.
			if(!open) 
				pl.IsClosed = true;
			return new E2Pline( pl ) { Layer = lyr };
		}

		private Part LoadPart()
		{
			// The header must carry the FX signature with version 3, then drawing kind 6; anything
			// else goes to Throw.
			if( UN != FX_SIGN || N != 3 )
				Throw( "FX version mismatch" );

			if( N != 6 )
				Throw( "Not a part drawing" );

			mPart = new Part { Dwg = mDwg = new Drawing2() };
			// Cleared so that the layer indices used by entity records count from the first layer
			// record.
			mDwg.Layers.Clear();
			

			var done = false;
			while( !done )
			{
				var code = N;
				switch( ( Drawing2.ECodeType )code )
				{
					case Drawing2.ECodeType.CODEEnd: done = true; break;
					case Drawing2.ECodeType.CODESheetData: mPart.CutTech = LoadSheetData(); break;
					case Drawing2.ECodeType.CODEPartInfo: LoadPartInfo(); break;
					case Drawing2.ECodeType.CODELayer2: mDwg.Layers.Add( LoadLayer2() ); break;
					case Drawing2.ECodeType.CODEPunchTurretMounting:
						// Without sheet data there is no machine to look stations up in, so
						// loading ends after this record; a null turret ends it too.
						if( mPart.CutTech == null )
							done = true;
						else
						{
							// set PU turret info
							mPart.CutTech.Config.Turret = LoadTurret( );
							if( mPart.CutTech.Config.Turret == null ) done = true;
						}

						break;
					case Drawing2.ECodeType.CODEPoint2E: mDwg.Entities.Add( LoadE2Point() ); break;
					case Drawing2.ECodeType.CODEPartEstimates: LoadEstimate(); break;
					case Drawing2.ECodeType.CODEPartOrgInfo: LoadPartOrgInfo(); break;
					case Drawing2.ECodeType.CODEPline2E: mDwg.Entities.Add( LoadE2Pline() ); break;
					case Drawing2.ECodeType.CODEBendLine2E: mDwg.Entities.Add( LoadBendLine() ); break;
					// Punch records need CutTech from an earlier sheet-data record, and they
					// attach to the most recent entity. Arguments are evaluated left to right, so
					// the tool comes first, then the constructor values, and ZLevel last, after
					// the constructor runs.
					case Drawing2.ECodeType.CODECirclePunch: mPart.CutTech.Add( new SinglePunch( LastE2, mPart.CutTech.Config, LoadTool(), D, Pt2 ) { ZLevel = ( float )D } ); break;
					case Drawing2.ECodeType.CODELinePunch: mPart.CutTech.Add( new LinePunch( LastE2, mPart.CutTech.Config, LoadTool(), D, Pt2, Pt2, N, 0.0 ) { ZLevel = ( float )D } ); break;
					case Drawing2.ECodeType.CODEArcPunch: mPart.CutTech.Add( new ArcPunch( LastE2, mPart.CutTech.Config, LoadTool(), D, Pt2, Pt2, D, N, B, 0.0 ) { ZLevel = ( float )D } ); break;
					case Drawing2.ECodeType.CODEGridPunch: mPart.CutTech.Add( new GridPunch( LastE2, mPart.CutTech.Config, LoadTool(), D, Pt2, Pt2, N, Pt2, N, B ) { ZLevel = ( float )D } ); break;
					case Drawing2.ECodeType.CODEPlineCut: LoadPlineCut(); break;
					default: Throw( "Unknown entity ({0})", code ); break;
				}
			}

			// After purging, a part whose CutTech has a null Machine ends with no CutTech at all.
			PurgeUnnecessary();
			if (mPart.CutTech != null && mPart.CutTech.Config.Machine == null)
				mPart.CutTech = null;
			
			return mPart;
		}

		// remove special layers
		void PurgeUnnecessary()
		{
			string[] badLayers = { "RIB", "BENDLIMIT", "_BENDINNER", "_BENDOUTER" };
			// Walks backwards so RemoveAt does not shift entries not yet checked; the name match
			// ignores case.
			for( int n = mDwg.Entities.Count - 1; n >= 0; n-- )
				if( badLayers.Contains( mDwg.Entities[n].Layer.Name.ToUpper() ) )
					mDwg.Entities.RemoveAt( n );

			// Locked serves as a marker: every layer is marked, layers used by a surviving entity
			// are unmarked, and the marked ones are removed. All surviving layers therefore end
			// unlocked, whatever the file said.
			mDwg.Layers.ForEach( a => a.Locked = true );
			foreach(var e in mDwg.Entities)
				e.Layer.Locked = false;
			mDwg.Layers.RemoveIf( a => a.Locked );
		}

		public Entity2 LastE2 => mDwg.Entities.Final();

		// -------------------------------------------------------------

		public static Part LoadFrom( string file )
		{
			MPDGReader r;

			// build a pdgfx from a pdg and use that to create a part
			string tmpFile = null;
			// The extension test ignores case, so .pdg and .PDG both take the conversion path.
			if( Path.GetExtension(file).ToUpper() == ".PDG" )
			{
				tmpFile = Path.GetTempPath() + ++sTempFileCount + ".pdgfx";
				FX.RunTrek("PDGtoFX", file, tmpFile); // call Trek tool to do job

				if(!tmpFile.IsFile()) Throw("MetaCAM could not save PDGFX file");
				r = new MPDGReader( tmpFile );
			}
			else
				r = new MPDGReader( file );

			if( r != null )
			{
				// Disposed right after loading; tmpFile is then passed to DeleteFile and is null
				// when no conversion ran.
				var p = r.LoadPart();
				r.Dispose();

				BA.DeleteFile( tmpFile );
				// Unless BA.Testing is set, the source name and timestamp come from the caller's
				// path, not the temporary file.
				if(!BA.Testing)
				{
					p.Info.SrcFilename = file;
					p.Info.SrcTimestamp = FX.GetFileTime(file);
				}
				return p;
			}
			return null;
		}

		/// <summary>
		/// A pline cut record carries no fields of its own: it cuts the most recently added entity,
		/// as the punch records do.
		/// </summary>
		private void LoadPlineCut()
		{
			// Adds nothing when the last entity is not a polyline.
			if( LastE2 is E2Pline pl )
				mPart.CutTech.Add( new PlineCut( pl, mPart.CutTech.Config ) );
		}

		PTool LoadTool()
		{
			// Returns null when the id text does not parse as a GUID, no tool system is found, or
			// no tool in it has that GUID.
			var tbs = PToolSystem.ById(N);
			var sid = SW;
			var toolName = SW;
			if(Guid.TryParse(sid, out var id) && tbs != null)
				return tbs.Tools.FirstOrDefault(a => a.Guid == id);

			return null;
		}
	}
}
