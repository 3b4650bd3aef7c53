using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using System.Xml.Linq;
using System.Text;
using System.Windows.Threading;

using MetaCAMLib;
using Flux.API;
using Aegis.API;
using Dradetor.Net;

namespace Dradetor
{
	public static partial class PEngine
	{
		static bool SaveTmpOutput( this Part P, Tooling tooling, byte[] data, string extn )
		{
			string outdir; if( !P.GetTmp( "OutDir", out outdir ) ) return false;
			if( !extn.IsBlank() && extn[0] != '.' ) extn = "." + extn;
			string name = P.Name;
			if( tooling != null ) name += "-" + tooling.MachineID.ToString();
			string file = System.IO.Path.Combine( outdir, name + extn );
			File.WriteAllBytes( file, data );
			P.SetTmp( P.Name + "+"
				+ ( tooling == null ? extn.ToLower().TrimStart( '.' ) : tooling.MachineID.ToString() ),
				file );

			return true;
		}
		
		
		public static void UpdateProgNo( this Flux.API.Part part, Tooling tooling, BendMachine bmc )
		{
			if( part.BendTech == null || tooling == null ) return;
			if( !part.BendTech.Machine.UseProgramNo ) return;
			DRange rng = bmc.NCCodeID;
			{
				if( tooling.ProgNo > 0 )// preset prog no
				{
					part.Info.ProgNo = tooling.ProgNo;
					return;
				}
			}
			string name = "Bend.ProgNo." + tooling.MachineID;
			int? prog = DB.Ints[name];
			if( prog == null ) DB.Ints[name] = prog = 1;
			int delta = Math.Max( 1, part.BendTech.NCCount );
			for( int i = 0; i < 1000; i++ )
			{
				int? id = prog ?? (int) rng.Min; if( !id.Value.Between( (int) rng.Min, (int) rng.Max ) ) id = (int) rng.Min;
				if( DB.Ints.SetFrom( name, prog, id + delta ) )
				{
					tooling.ProgNo = part.Info.ProgNo = delta = id.Value;
					return;
				}
				prog = DB.Ints[name];
			}
		}

		public static (St, S, E) CheckForErrors( this Part P, object obj, Machine mc = null )
		{
			var part = obj as Flux.API.Part;

			if( part != null && mc == null )
			{
				var e = E.Success;
				if( part.Dwg != null )
				{
					try
					{
						part.FoldTo3D( true );
					}
					catch( Flux.API.APIException fex )
					{
						e = part.GetFinalError( fex.ToPXErr( P.StateID ) );
					}
				}
				return (St.NotChecked, S.NotAvailable, e);
			}

			var bmc = mc as BendMachine;
			if( bmc != null && part != null ) return bmc.Tech == ETech.Bend ? GetBendingStatus( P, part ) : GetFoldStatus( part );
			var cmc = mc as CutMachine; if( cmc != null && cmc.IsMCAM ) return DoGetCuttingStatus( P, cmc, obj as IaPart, obj as IaMetaCAM );
			else if( cmc != null ) return GetCuttingStatus( P, part?.CutTech, cmc );
			return (St.NotChecked, S.NotAvailable, E.Success);
		}

		static (St, S, E) GetBendingStatus( this Part P, Flux.API.Part part )
		{
			var tech = part.BendTech;
			bool Check( BendOp op, EBStatus status )
			{
				return ( op.State & status ) > 0 || tech.Ops.Any( x => ( x.State & status ) != 0 );
			}

			St state = St.Valid;
			E error = (E) 0;
			S status = S.Unavailable;
			if( tech.Ops.Length == 0 ) // no operations in bend tech
			{
				state = St.Invalid;
				status = S.Feasible;
				error = (E) 3000;
				if( P.BendLength > tech.Machine.TableLength ) error = (E) 5000;
				return ( state, status, error );
			}
			// go thru all noncritical errors
			var op1 = tech.Ops.FirstOrDefault( x => ( x.State & ( 0
				| EBStatus.PartHitsBackGauge
				| EBStatus.FoldHitsAbateSensor
				| EBStatus.BendHeightTooHigh
				| EBStatus.PartHitsZStop
				| EBStatus.RearHoldDownColumnsIntersectPart
				| EBStatus.PartFlangeHasLabel
				| EBStatus.PartHitsRIGF
				| EBStatus.AxisNotFront
				| EBStatus.NotEnoughClearance
				| EBStatus.FrontPusher
				| EBStatus.BackPusher
				| EBStatus.PushersSWHasPartCollision
				| EBStatus.FirstFoldFLangFreeOfRGripnFwd
				| EBStatus.FirstFoldBLangFreeOfRGripnFwd
				| EBStatus.SecondFoldFLangFreeOfRGripnFwd
				| EBStatus.SecondFoldBLangFreeOfRGripnFwd
				| EBStatus.SplitProcessInOneSetup
				| EBStatus.NotEnoughGroundingPoint
				) ) != 0 );
			if( op1 != null )
			{
				state = St.Invalid; status = S.Feasible;
				error = (E) 3010;
				if( Check( op1, EBStatus.PartHitsBackGauge ) ) error = (E) 3005;
				else if( Check( op1, EBStatus.PartHitsZStop ) ) error = (E) 3006;
				else if( Check( op1, EBStatus.PartFlangeHasLabel ) ) error = (E) 3007;
				else if( Check( op1, EBStatus.PartHitsRIGF ) ) error = (E) 3011;
				else if( Check( op1, EBStatus.SplitProcessInOneSetup ) ) error = (E) 3009;
				else if( Check( op1, EBStatus.NotEnoughGroundingPoint ) ) error = (E) 3008;
				return ( state, status, error );
			}
			// go thru all critical errors
			var op2 = tech.Ops.FirstOrDefault( x => ( x.State & ( 0
				| EBStatus.FlangeTooShort
				| EBStatus.FlangeLengthSmallerThanMachineMinimum
				| EBStatus.PlateTooLong
				| EBStatus.TookTooLong
				| EBStatus.PunchUnderAbateSensors
				| EBStatus.MoreThanOneStringer
				) ) != 0 );
			if( op2 != null )
			{
				state = St.Failed; status = S.Unavailable;
				error = (E) 3002;
				if( Check( op2, EBStatus.PlateTooLong ) ) error = (E) 3011;
				else if( Check( op2, EBStatus.TookTooLong ) ) error = (E) 3012;
				else if( Check( op2, EBStatus.PunchUnderAbateSensors ) ) error = (E) 3013;
				else if( Check( op2, EBStatus.FlangeTooShort ) ) error = (E) 3014;
				else if( Check( op2, EBStatus.MoreThanOneStringer ) ) error = (E) 3015;
				return ( state, status, error );
			}
			return ( state, status, error );
		}

		static (St, S, E) GetFoldStatus( Flux.API.Part part )
		{
			var tech = part.FoldTech;
			bool Check( EFStatus opstate, EFStatus status )
			{
				return ( opstate & status ) > 0 || tech.OpState.Any( x => ( x & status ) != 0 );
			}

			St state = St.Valid;
			E error = (E) 0;
			S status = S.Unavailable;
			if( tech.Ops.Length == 0 ) // no operations in fold tech
			{
				state = St.Invalid;
				status = S.Feasible;
				error = (E) 3000;
				return ( state, status, error );
			}
			// go thru all noncritical errors
			var op1 = tech.OpState.FirstOrDefault( flag => ( flag & ( 0
				| EFStatus.TableLengthNotEnough
				| EFStatus.AbateSensorLengthNotEnough
				| EFStatus.ExceedFoldHeight
				| EFStatus.FTableStopperCollision
				| EFStatus.UpperToolStrikeWithCounterInsert
				| EFStatus.HoldsToolLengthNotEnough
				| EFStatus.TableHoldsMutuallyCollisionExist
				) ) != 0 );
			if( op1 != default )
			{
				state = St.Invalid; status = S.Feasible;
				error = (E) 3010;
				if( Check( op1, EFStatus.TableLengthNotEnough ) ) error = (E) 3006;
				else if( Check( op1, EFStatus.AbateSensorLengthNotEnough ) ) error = (E) 3007;
				else if( Check( op1, EFStatus.ExceedFoldHeight ) ) error = (E) 3016;
				else if( Check( op1, EFStatus.HoldsToolLengthNotEnough ) ) error = (E) 3017;
				return ( state, status, error );
			}
			// go thru all critical errors
			var op2 = tech.OpState.FirstOrDefault( flag => ( flag & ( 0
				| EFStatus.TooManyFolds
				| EFStatus.TurningBlocked
				| EFStatus.FoldOutof2DLocation
				| EFStatus.FBlankMisSideHitDwg
				| EFStatus.NotEnoughFlangeLength
				) ) != 0 );
			if( op2 != default )
			{
				state = St.Failed; status = S.Unavailable;
				error = (E) 3002;
				if( Check( op2, EFStatus.TooManyFolds ) ) error = (E) 3007;
				else if( Check( op2, EFStatus.ExceedFoldHeight ) ) error = (E) 3016;
				return ( state, status, error );
			}
			return ( state, status, error );
		}

		static void GenerateOutputs( string file, string machineID, string outdir )
		{
			using( var tmp = TmpDir.New() )
			{
				var ini = FX.NewCommand( tmp, "AutoCompute" );
				ini.Set( "GeometryFile", file );
				ini.Set( "Workplace", machineID );
				ini.Set( "UILanguage", "EN" );
				ini.Set( "SetupPlanLanguage", "EN" );
				ini.Set( "SetupPlanUnit", PX.Unit == EUnit.Metric ? "Metric" : "Inch" );
				FX.IssueCommand( ini );
				string resp = ini.Filename.ChangePathExtn( "fxresp" );
				if( resp.IsFile() )
				{
					var respIni = new IniFile( resp, "Header" );
					int cnt = respIni.GetN( "OutputCount", 0 );
					for( int i = 0; i < cnt; i++ )
					{
						respIni.Section = "Output " + ( i + 1 );
						var type = respIni.GetS( "Type" );
						if( type == "NCCode" || type == "SetupSheet" )
						{
							var output = respIni.GetS( "File" );
							if( output.IsFile() )
							{
								var name = System.IO.Path.GetFileName( output );
								File.Copy( output, System.IO.Path.Combine( outdir, name ), true );
							}
						}
					}
				}
			}
		}

		static BendMount[] GatherBendMounts( Flux.API.BendTech tech, BendMachine bmc )
		{
			var list = new List<BendMount>();
			var auto = new List<BTool>();
			int setnum = 0;
			foreach( var setup in tech.Setups )
			{
				setnum++;
				var groups = setup.Mounts.GroupBy( x => x.Tool );
				foreach( var group in groups )
				{
					var bm = group.First();
					var bt = BTool.Get( bm.Tool.Guid );
					if( bt == null )
					{
						bt = new BTool( (BTool.EKind)bm.Tool.Kind, bm.Tool.Owner.Id )
						{
							Library = bm.Tool.Owner.Id,
							Name = bm.Tool.Name,
							Group = bm.Tool.Group,
							UID = bm.Tool.Guid,
							ShortName = bm.Tool.ShortName,
						};
						auto.Add(bt);
					}
					list.Add( new BendMount
					{
						Setup = setnum, ToolID = bt.UID, MachineID = bmc.ID,
						Count = group.Count(),
						Pieces = group.Sum( x => x.Pieces.Count ),
						Length = group.Sum( x => x.Length )
					});
				}
			}
			if( auto.Count > 0 ) BTool.UpdateDB( auto );
			return list.Count == 0 ? null : list.ToArray();
		}

		public static Flux.API.EResult DoCutTooling( Id partid )
		{
			var w = new WorkChunk( EWork.GenCuttingPath );
			w.Items.Add( partid );
			return (Flux.API.EResult?)DoBulkCutting( w ).All.FirstOrDefault()?.Result ?? Flux.API.EResult.UnKnown;
		}

		public static Results DoBulkCutting( WorkChunk w, List<Part> parts = null )
		{
			if( UseTrekEngine == true )
				using( var tmpDir = TmpDir.New( "PEngine" ).ForAgent() )
				{
					return DoTrekCutting( w, parts, tmpDir );
				}
			var r = new Results();
			foreach( var id in w.Items )
			{
				var res = new WorkResult { In = id };
				try
				{
					res.Out = id; 
					res.Result = (EWorkResult)DoCutTooling( Checkout<Part>( id, S.GeneratingToolPaths ) );
					r.All.Add( res );
				}
				catch { }
			}
			return r;
		}
		
		static Results DoTrekCutting( WorkChunk w, List<Part> parts, string tmpDir )
		{
			var results = new Results();
			{
				if( parts == null ) parts = w.Items.Select( id => Checkout<Part>( id, S.GeneratingToolPaths ) ).NonNull().ToList();
				if( parts.Count == 0 ) return results;
				LogS( $"{++CutTasks}. Cutting {parts.Select( x => x.Name ).ToCSV( quote: "\"" )}..." );
			}
			var cStg = PX.Settings.Cut;
			var env = PX.Env;
			var stg = PX.Settings.Job;
			int actionNo = 0;
			int rcnt = 9999;
			var unit = (int) PX.Settings.Env.Unit;
			int dxfunit = (int) PX.Settings.Import.DXFUnit;

			var machines = Machine.Available.OfType<CutMachine>().ToList();
			if( machines.Count == 0 )
			{
				foreach( var lp in parts )
				{
					lp.Feasible = true;
					Checkin( lp, S.PickingSheets, E.Success );
				}
				return results;
			}

			if( machines.Any( x => !x.IsMCAM ) ) SyncFXConfig( null );

			var trekUsed = false;

			var db = new DBSet( false );
			var cutResults = new List<CutResult>();
			string respfile;
			using( var sw = new StreamWriter( $@"{tmpDir}\command.ini", false, System.Text.Encoding.Unicode ) )
			{
				sw.NewLine = "\n";
				var ntStg = PX.Settings.Notification;
				var allMachines = machines;
				foreach( var P in parts )
				{
					P.SetFlag( EFlag.CutSuppressed, false );
					bool? cutSuppressed = null;
					machines = allMachines;
					if( P.ToolingArguments.Count > 0 )
					{
						machines = machines.
							Where( y => P.ToolingArguments.Any( x => x.MachineID == y.MachineID ) ).
							ToList();
					}
					if( !CADRoute.CanApply( P, EProcess.Cutting ) )
					{
						cutSuppressed = true;
						P.Toolings.
							OfType<CutTooling>().
							ForEach( x => x.Reset( S.CuttingNotExistent, E.ThisPartMustBeCutManually ) );
					}
					bool pdf = cStg.UseCADDXFInMetaCAM && P.CADPath.EndsWithIC( ".dxf" );

					var workResult = new WorkResult { In = P.ID, Out = P.ID };
					results.All.Add( workResult );
					if( ntStg.EnableEmailNotification ) workResult.Status = new List<Status>();
					sw.WriteLine( $"[Action {( ++actionNo )}]" );

					string dxf = pdf ? Local.GetCADFile( P ) : Local.GetDXF( P );
					if( !dxf.IsFile() )
					{
						dxf = Local.GetDXF( P );
					}
					sw.WriteLine( $"Command=DXFtoPDG\nInput={dxf}\nName={P.Name}\nMaterial={P.Material}\nThickness={P.Thickness}" );
					if( pdf ) sw.WriteLine( $"\nDXFUnit={dxfunit}");
					if( P.Grain != Flux.EGrain.None )
					{
						var grain = P.Grain == Flux.EGrain.Horizontal ? "H" : "V";
						sw.WriteLine( $"\nGrain={grain}" );
					}
					var pdg = $"{tmpDir}\\{actionNo}.pdg"; sw.WriteLine( $"Output={pdg}\nNoDelete=0\n" );

					var e0 = E.Success;
					if( P.GetFlag( EFlag.IgnoreErrors ) )
					{
						sw.WriteLine( "SuppressErrorCheck=1\n" );
						e0 = E.ThisErrorNeedsToIgnore;
					}
					else if( P.Garnishes.Any( x => x.Kind == EGarnish.SplShape ) )
					{
						sw.WriteLine( "SuppressErrorCheck=1\n" );
						e0 = E.SpiralInsert;
					}

					cutResults.Add( new CutResult( actionNo, P, null, P.Material, P.Thickness, workResult,
						EFilm.None, ETreatment.None )
					{
						Settings = cStg,
						Env = env,
						ErrorToIgnore = e0,
					} );
					{
						if( cutSuppressed == true )
						{
							P.SetFlag( EFlag.CutSuppressed, true );
							for( int i2 = 0; i2 < machines.Count; i2++ )
							{
								SuppressTooling( P, machines[i2], E.ThisPartMustBeCutManually );
							}
							continue;
						}

						for( int i2 = 0; i2 < machines.Count; i2++ )
						{
							var mc = machines[i2]; E err;
							if( ( err = CADRoute.OK( P, mc ) ) != 0 )
							{
								SuppressTooling( P, mc, err );
								continue;
							}

							cutSuppressed = false;
							var mtrl = P.Material;
							var rm = P.RM;
							var thk = P.Thickness;
							if( P.FormCount > 0 && !mc.IsPunch() )
							{
								SuppressTooling( P, mc, E.MachinePickingIssueWithSD );
							}
							else
							{
								if( mc.IsMCAM )
								{
									if( cStg.MapRawMaterialToMCAMMetal && !P.RM.IsBlank() ) { mtrl = P.RM; rm = null; }
									mc.MapPage( ref mtrl, ref thk, ref rm );
								}
								if( !mc.AutoTooler.IsBlank() )//have an external autotooler
								{
									var rawmtrl = RawMaterial.Find( P.RM );
									var film = rawmtrl.Film; var treat = rawmtrl.Treatment;
									string TECNO = mc.IsMCAM ? "pdg" : "fx";
									cutResults.Add( new CutResult( ++rcnt, P, mc, mtrl, thk, workResult, film, treat )
									{
										MCFile = $"{tmpDir}\\{rcnt}.{TECNO}",
										Settings = cStg,
										Env = env,
										InputFile = pdg.ChangePathExtn( TECNO )
									} );
									if( mc.IsMCAM ) trekUsed = true;
								}
								else if( mc.IsMCAM ) // G Code
								{
									trekUsed = true;
									sw.WriteLine( $"[Action {( ++actionNo )}]" );
									sw.WriteLine( $"Command=ToolupPDG\nInput={pdg}\nMachine={mc.ID}\nMaterial={mtrl}\nThickness={thk}\nPageName={rm}" );
									if( !mc.CAMProp.IsBlank() ) sw.WriteLine( $"CAMProp={mc.CAMProp}" );
									if( !mc.Turret.IsBlank() )
									{
										string Turret_file = Turret.GetFile( mc.Turret );
										if( Turret_file.IsFile() )
										{
											string paramFile = System.IO.Path.Combine( tmpDir, mc.Turret );
											File.Copy( Turret_file, paramFile, true );
											sw.WriteLine( $"Turret={paramFile}" );
										}
									}
									var rr = new CutResult( actionNo, P, mc, mtrl, thk, workResult, EFilm.None, ETreatment.None )
									{
										MCFile = $"{tmpDir}\\{actionNo}.pdg",
										ICFile = $"{tmpDir}\\{actionNo}.ic",
										Settings = cStg,
										Env = env,
										LTTPage = rm
									};
									sw.WriteLine( $"Output={rr.MCFile}\nICode={rr.ICFile}\nNoDelete=0" );
									if( mc.SaveSinglePartNC && cStg.SaveCutTooling )
									{
										string ext = mc.NCExtension; if( ext.IsBlank() ) ext = "nc";
										rr.NCFile = rr.ICFile.ChangePathExtn( ext );
										sw.WriteLine( $"NCCode={rr.NCFile}" );
									}
									cutResults.Add( rr );
								}
								else
								{
									var rawmtrl = RawMaterial.Find( rm );
									var film = rawmtrl.Film; var treat = rawmtrl.Treatment;
									var rr = new CutResult( actionNo, P, mc, mtrl, thk, workResult, film, treat )
									{
										MCFile = $"{tmpDir}\\{actionNo}_{mc.ID}.fx",
										Settings = cStg,
										Env = env,
									};
									DoFluxCutting( rr );
									cutResults.Add( rr );
								}
							}
						}
						P.StateID = S.PickingSheets;
					}
				}
				sw.WriteLine( $"[Header]\nCount={actionNo}\nResults={respfile = $@"{tmpDir}\results.ini"}\nUnit={unit}" );
			}
			if( trekUsed )
			{
				MCAM.RunTrekCommand( $@"{tmpDir}\command.ini", respfile, LogW );
			}

			var flaggedParts = new HashSet<Id>();

			foreach( var rr in cutResults.Where( x => x.Machine?.IsMCAM == true ) )
			{
				InvokeExternalAutoTooler( rr, tmpDir );
				if( !rr.Machine.RunCutFinisher )
				{
					var ic = rr.ID + ".ic";
					var t = TmpDir.New( tmpDir );
					var cmd = MakeTrekCommand( t, "DUMPTOOLINGSTATUS", rr.MCFile, ic, rr.ID );
					rr.ICFile = t.Combine( ic );
					MCAM.RunTrekCommand( cmd.Item1.Filename, cmd.Item2.Filename, LogW );
					rr.Ini = new INI( cmd.Item2.Filename, $"Result 1" );
				}
			}
			var ini = new INI( respfile );
			foreach( var lp in cutResults.GroupBy( x => x.Part ) )
			{
				var part = lp.Key; var r = lp.First(); S status;
				if( trekUsed )
				{
					ini.SetSection( $"Result {r.ID}" );
					var gstr = ini.GetS( "GeometryStatus" );
					if( !( r.ErrorToIgnore == E.ThisErrorNeedsToIgnore )
						&& gstr.ContainsIC( "GeometryNeedsReview" ) )
					{
						E err = 0;
						if( !Enum.TryParse( gstr.Split( ',' ).FirstOrDefault() ?? "", out err ) )
							err = E.TheGeneratedPartIsFeasible;
						if( err != r.ErrorToIgnore )
						{
							part.Feasible = false;
							Checkin( part, S.UnfeasibleAutomaticToolingPath, err );
							var cr = lp.FirstOrDefault( x => x.Machine == null );
							if( cr == null ) continue;
							cr.Result?.Status?.Add( new Status( S.UnfeasibleAutomaticToolingPath, err ) );
							continue;
						}
					}
				}

				foreach( var x in lp )
					part.ApplyCutTooling( x, x.Ini ?? ini, tmpDir );

				status = part.GetFlag( EFlag.CutSuppressed ) ? S.PickingSheets : part.GetFeasibility( false );
				part.Feasible = status == S.PickingSheets;

				if( status == S.FormSplitErrorInCut ) part.DeleteOuputs( onlyCut: true );
				if( part.Flags.HasFlag( EFlag.Dirty ) )
				{
					if( stg?.AutoRefreshDirtyLayouts == true )
						flaggedParts.Add( part.ID );
					MarkLayoutDirtyByPart( part.ID );
				}
				part.SetFlag( EFlag.Dirty | EFlag.IgnoreErrors, false );
				part.ToolingArguments.Clear();
				Checkin( part, status );
			}
			foreach( var id in flaggedParts )
			{
				try
				{
					AutoRefreshLayouts( id );
				}
				catch { }
			}
			LogF( "Done." );
			return results;
		}

		static bool ApplyCutTooling( this Part part, CutResult res, INI trekIni, string tmpDir )
		{
			var cmc = res.Machine; if( cmc == null ) return false;
			if( cmc.IsMCAM )
			{
				res.Ini = res.Ini ?? trekIni.SetSection( $"Result {res.ID}" );
				res.CAMProp = trekIni.GetS( "CAMProp" );
				res.Turret = trekIni.GetS( "Turret" );
				if( !res.Turret.IsBlank() ) res.Turret = System.IO.Path.GetFileNameWithoutExtension( res.Turret );

				if( cmc.RunCutFinisher )
				{
					try
					{
						var app = GetMCAMEngine();
						UpdateCutTooling( res, app.OpenPart( res.MCFile ), false, app, tmpDir, true, false );
					}
					catch( Exception ex )
					{
						ex.LogToFile( "Problem in updating the tooling" );
					}
				}
				else
				{
					UpdateCutTooling( res, false, false, false );
				}
			}
			else UpdateCutTooling( res, false, false, false );

			var arg = part.ToolingArguments.Where( c => c.MachineID == cmc.ID ).FirstOrDefault();
			part.ToolingArguments.Remove( arg );
			return true;
		}
	}
}
