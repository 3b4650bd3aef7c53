/*
 * Holds the shared helpers of the licensing layer: time stamps measured from a fixed epoch, date
 * parsing, and the request and reply flow with the license service through Client.Perform.
 * Activation, renewal and release send line-based requests, and WriteLicenseFile checks each
 * reply's version byte and RSA signature before writing the license file. One GetLicense overload
 * builds a LocalLock from a LockFile and reloads once when the lease check reports an updated
 * license; the other returns a RemoteLock. St maps service ERR codes onto ELockError values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Locking.API;
using Locking.Net;

namespace Locking
{
	internal static partial class LUtil
	{
		#region Variables 
		
        /// <summary>
        /// Lease length in days. It is used for new lease expiries and as the grace period in
        /// CheckLease.
        /// </summary>
        public const int LeasePeriod = 15 ;
        
		/// <summary>
		/// Base for the integer second stamps written by DT2TS and read by TS2DT.
		/// </summary>
		static readonly DateTime Epoch = new DateTime ( 2016,1,1,0,0,0 ) ;
		/// <summary>
		/// Version given to newly created installation IDs; stored versions above it are read as 1.
		/// </summary>
		static readonly int IDVersion = 2 ;
	    /// <summary>
	    /// Filled by RecordError; RunEmailPopup attaches its contents and then clears it.
	    /// </summary>
	    static List<string> Errors = new List<string>() ;
		#endregion

		#region Common
		
		public static long TSNow
		{
			get
			{
				// Asks the service for its time stamp; any failure gives 0.
				var res = Client.Perform ( OP.TSNow,null ) ;
				if ( res.IsOK() == false )
					return 0 ;
				return res.Item2.ToL() ;
			}
		}

		public static int Today
		{
			get
			{
				var dt = DateTime.Now ;
				return dt.DStamp() ;
			}
		}

        /// <summary>
        /// Current time plus LeasePeriod days, as seconds since Epoch.
        /// </summary>
        public static int LeaseExpiry
        {
            get
            {
                var dt = DateTime.Now ;
                dt = dt.AddDays ( LeasePeriod ) ;
                return dt.DT2TS() ;
            }
        }

		/// <summary>
		/// MinValue gives 0; other values give a yyyyMMdd integer, so larger stamps mean later
		/// days.
		/// </summary>
		public static int DStamp ( this DateTime dt )
		{
			if ( dt == DateTime.MinValue )
				return 0 ;
			int.TryParse ( dt.ToString ( "yyyyMMdd" ) , out var ds ) ;
			return ds ;
		}		
		/// <summary>
		/// The cast drops fractional seconds. TS2DT treats Epoch as UTC when converting to local
		/// time, while DT2TS subtracts without any conversion.
		/// </summary>
		public static int DT2TS ( this DateTime dt )
		{
            return ( int ) ( dt-Epoch ).TotalSeconds ;
        }
		public static DateTime TS2DT ( this int ts )
        {
            var dt = Epoch ;
            dt = dt.AddSeconds ( ts ) ;
            return dt.ToLocalTime() ;
        }
		/// <summary>
		/// Only 8-character yyyyMMdd text parses; any other length fails, except "0", which
		/// succeeds with MinValue. An out-of-range month or day throws from the DateTime
		/// constructor.
		/// </summary>
		public static bool ParseDate ( this string ds,out DateTime dt )
		{
			dt = DateTime.MinValue ;
			if ( ds.Length != 8 )
				return ds == "0" ;
            if (int.TryParse(ds.Substring(0, 4), out int yr) &&
                int.TryParse(ds.Substring(4, 2), out int m) &&
                int.TryParse(ds.Substring(6, 2), out int d))
            {
                dt = new DateTime(yr, m, d);
                return true;
            }
			return false ;
		}

		public static bool Ping ()
		{
			return Client.Perform( OP.GetVersion).IsOK() ;
		}

		public static bool Activate ( byte[] data,LockFile file )
		{
			var res = Client.Perform ( OP.Activate,data ) ;
			return ProcessActivationResult ( res,file ) ;
		}

		public static async Task<bool> ActivateAsync ( byte[] data,LockFile file )
		{
			var res = await Client.PerformAsync ( OP.Activate,data ) ;
			return ProcessActivationResult ( res,file ) ;
		}

		/// <summary>
		/// A null reply gives "Error 100" and a communication failure "Error 104"; other failures
		/// map the code through St and carry the reply text. A success is written only after
		/// WriteLicenseFile verifies it.
		/// </summary>
		static bool ProcessActivationResult ( Tuple<ERR,byte[]> res, LockFile file )
		{
			if ( res == null )
				throw new LockException ( ELockError.CommunicationError,"Error 100" ) ;

			if ( res.IsErr( ERR.Communication ) )
				throw new LockException ( ELockError.CommunicationError,"Error 104" ) ;

			if ( res.IsOK() == false )
			{
				var err = res.Item2.ToS() ;
				throw new LockException ( res.Item1.St(),err ) ;
			}

            WriteLicenseFile ( res, file );
			return true ;
		}

		internal static ILock GetLicense ( LockUrl url,ELockSession session)
		{
			return new RemoteLock ( url,session ) ;
		}
		
		internal static ILock GetLicense ( LockFile file, bool validateOnly = false )
		{
            // The loop runs once. A LicenseUpdated status raises the count to 2 and sets
            // validateOnly, so the renewed file is loaded again without another renewal.
            int nIterations = 1 ;

            var lic_local = new LocalLock ( file );
            for(int i=0;i<nIterations;i++)
            { 
                var data = file.Read();
                if ( data == null )
                {
                    lic_local.Status = ELockError.MissingLicenseFile;
                    return lic_local;
                }
                try
                {
                    using var strm = new System.IO.MemoryStream(data);
                    lic_local.LoadFrom(strm, validateOnly);
                    if ( lic_local.Status == ELockError.LicenseUpdated )
                    {
                        nIterations = 2 ;
                        validateOnly = true ;
                    }
                    continue ;
                }
                catch (LockException ex)
                {
                    // A LockException keeps its own error; any other exception becomes
                    // InvalidOrDamagedData.
                    lic_local.Status = ex.Error;
                }
                catch (Exception)
                {
                    lic_local.Status = ELockError.InvalidOrDamagedData;
                }
            }
			return lic_local ;
		}
		
		public static byte[] MakeLicenseRequest ( int product, string user, string email,string serialno )
		{
            // Refuses to build a request when the network time is more than 48 hours ahead of the
            // local clock.
            var now = NetTime.Now();
            var ts = now-DateTime.Now;
            if ( ts.TotalHours>48 )
                 throw new LockException(ELockError.SystemClockRegressed) ;

            var sb = new StringBuilder() ;
			sb.AppendLine ( Client.ReqVersion(1) ) ;
			// Creates or renews the installation ID, which can throw an AuthorizationError without
			// admin rights.
			var id = GetID(serialno,true,out bool _ ) ;
			sb.AppendLine ( product.ToString() ) ;
			sb.AppendLine ( user.Clean() ) ;
			sb.AppendLine ( email.Clean() ) ;
			sb.AppendLine ( serialno.Clean() );
			sb.AppendLine ( Fingerprint(serialno).Clean() );
			sb.AppendLine ( id.ID );
			sb.AppendLine ( DateTime.Now.ToFileTime().ToString() ) ;
			return sb.ToString().ToB() ;
        }
		public static bool Renew ( string serialno,LockFile licfile )
		{
            return RenewOrRelease ( serialno, licfile, true, iOffline: false, auth: null, sync: true ).GetAwaiter().GetResult();
		}

		public static async Task<bool> RenewAsync ( string serialno,LockFile licfile )
		{
            return await RenewOrRelease ( serialno, licfile, true, iOffline: false, auth: null );
		}
		public static bool Release ( string serialno,LockFile licfile )
		{
            return RenewOrRelease ( serialno, licfile, false, iOffline: false, auth: null, sync:true ).GetAwaiter().GetResult() ;
		}

		public static async Task<bool> ReleaseAsync ( string serialno,LockFile licfile )
		{
            return await RenewOrRelease ( serialno, licfile, false, iOffline: false, auth: null );
		}

		/// <summary>
		/// For an online release, the ID is first marked as expired, in the machine hive when the
		/// machine ID reads OK. After an OK reply, the old file is deleted; a renewal writes the
		/// verified new file and reloads it, while a release removes the ID. The lease registry is
		/// reset in both cases. Other exceptions are recorded and rethrown as Unknown with "Error
		/// 104" or an ApplicationException's message.
		/// </summary>
		public static async Task<bool> RenewOrRelease ( string serialno,LockFile licfile,bool iRenew,bool iOffline,Lock auth,bool sync=false )
		{
			var sb = new StringBuilder() ;
			sb.AppendLine ( Client.ReqVersion(1) ) ;
			sb.AppendLine ( serialno.Clean() );
			Tuple<ERR,byte[]> res = null ;
			string strErr = "Error 104" ;
			try
			{
				bool admin = false ;
				var op = OP.Release ;
				if ( iRenew )
					op = OP.Renew ;
				else if ( iOffline == false )
				{
					// machine:true reads only the machine hive; a throw here is caught below and
					// reported as Unknown.
					var id = GetID(serialno,false,out bool _,true) ;
					admin = id.OK ;
					if ( SetIDExpired(serialno,ref strErr,admin) == false )
						throw new LockException ( ELockError.AuthorizationError ) ;
				}
				if ( iOffline == false )
					sb.AppendSerialAuthentication(serialno) ;
				var t = ( sync ) ? Client.Perform ( op,sb.ToString().ToB() ) 
				     : await Client.PerformAsync ( op,sb.ToString().ToB() ) ;

				res = t ;
				if ( res == null )
					throw new LockException ( ELockError.CommunicationError,"Error 100" ) ;
				if ( res.IsOK() == false )
					throw new LockException ( res.Item1.St(),res.Item2.ToS() ) ;

				
				//	OK Response
				if ( licfile != null )
					licfile.Delete() ;

				if ( iRenew )
					WriteLicenseFile ( res,licfile ) ;
				else if ( iOffline == false )
					ReleaseID (serialno,admin ) ;
				Stg.ResetLeaseRegistry ( serialno ) ;
				if ( iRenew )
					GetLicense( licfile,true) ;

                strErr = "" ;
				return true ;
			}
			catch ( LockException )
			{
				throw;
			}
			catch ( Exception ex )
			{
				RecordError ( ex ) ;
                if ( ex is ApplicationException )
                    strErr = ex.Message ;
			}
			throw new LockException ( ELockError.Unknown,strErr ) ;
		}

		/// <summary>
		/// Requires the file to exist. The file is deleted only when ReleaseID succeeded, and
		/// delete failures are ignored. Returns true in every other case that does not throw.
		/// </summary>
		public static bool ReleaseOffline ( string serialno,string licfile )
		{
			try
			{
				if ( File.Exists ( licfile ) == false )
					throw new LockException( ELockError.MissingLicenseFile) ;
				if ( ReleaseID(serialno) )
				{
					try 
					{
						File.Delete ( licfile ) ;
					}
					catch
					{
					}
				}
				return true ;
			}
			catch (LockException)
			{
				throw;
			}
			catch ( Exception ex )
			{
				throw new LockException ( ELockError.Unknown,ex.Message) ;
			}
		}

		/// <summary>
		/// Sends the serial with fingerprint and lease authentication. The reply's second line is
		/// the revision, and the first line is read but not used; rv stays 0 when there are fewer
		/// than two lines. Exceptions become error codes.
		/// </summary>
		internal static ELockError GetLicenseRevision ( string serialno, out int rv )
		{
			rv = 0 ;
			var sb = new StringBuilder() ;
			sb.AppendLine ( Client.ReqVersion(1) ) ;
			sb.AppendLine ( serialno ) ;
			try
			{
				sb.AppendSerialAuthentication(serialno) ; ;
				var res = Client.Perform ( OP.GetSerialTimestamp,sb.ToString().ToB() ) ;
				if ( res == null )
					return ELockError.CommunicationError ;
				var err = res.Item1.St() ;
				if ( err.OK() == false )
					return err ;
				var lines = res.Item2.ToS().ToLines() ;
				if ( lines.Length >= 2 )
				{
					int.TryParse ( lines[0],out var skip ) ;
					int.TryParse ( lines[1],out rv ) ;
				}
                return ELockError.OK ;
            }
            catch ( LockException ex )
            {
                return ex.Error ;
            }
            catch
            {
                return ELockError.Unknown;
			}
		}
		
		#endregion
		public static Process RunApp(string exe,string args,bool showwindow,string workdir)
		{
			// Standard output is redirected, and the window is hidden unless showwindow is true.
			var psi = new ProcessStartInfo ( exe,args ) { CreateNoWindow = ( showwindow != true ) , UseShellExecute = false } ;
			psi.RedirectStandardOutput = true ;
			if ( workdir.IsBlank() == false )
				psi.WorkingDirectory = workdir ;
			var pr = Process.Start( psi ) ;
			
			pr.OutputDataReceived += ( a,b ) => 
				{
				} ;
			return pr;
		}

        /// <summary>
        /// Opens a mail popup through MAPI. When iSendErrors is set and errors exist, it writes
        /// errors.dat next to the assembly: a version byte 1, then gzip text with numbered entries.
        /// It attaches the file and clears Errors.
        /// </summary>
        public static string RunEmailPopup(string emailid, string subject, string body, nint parentWinHandle, string cc = null, bool iSendErrors = false, params string[] attachments)
        {
            var mapi = new MAPI();

            mapi.AddRecipientTo(emailid);

            if (cc != null)
                mapi.AddRecipientCC(cc);

            if (attachments != null && attachments.Length > 0)
            {
                for (var i = 0; i < attachments.Length; i++)
                    mapi.AddAttachment(attachments[i]);
            }

			if ( iSendErrors && Errors.Count > 0 )
			{
				var asm = Assembly.GetEntryAssembly() ;
				if ( asm == null || string.IsNullOrEmpty ( asm.Location ) )
					asm = Assembly.GetCallingAssembly() ;
				if ( asm == null || string.IsNullOrEmpty ( asm.Location ) )
					asm = Assembly.GetExecutingAssembly() ;
				var dpath = Path.GetDirectoryName ( asm.Location ) ; 
				var efile = Path.Combine ( dpath,"errors.dat" ) ;
				using ( var strm = File.Open ( efile,FileMode.Create ) )
				{
					strm.WriteByte ( 1 ) ;
					using ( var cmp = new System.IO.Compression.GZipStream ( strm,System.IO.Compression.CompressionMode.Compress ) )
					{
                        using ( var writer = new StreamWriter(cmp) )
                        {
                            var n = 0 ;
                            Errors.ForEach ( e => writer.WriteLine ( $"{++n}. {e}" ) );
                        }
					}
				}
				mapi.AddAttachment ( efile ) ;
				Errors.Clear() ;
			}
			
            var res = mapi.SendMailPopup(subject, body, parentWinHandle);
            return res ;
        }

		/// <summary>
		/// The reply must have at least 260 bytes, version byte 1 and a valid signature over its
		/// decompressed payload. The whole reply is written unchanged, so LoadData can verify it
		/// again later.
		/// </summary>
		static void WriteLicenseFile ( Tuple<ERR,byte[]> tup,LockFile outfile )
		{
			var byteData = new MemoryStream(tup.Item2);
			if (tup.Item2.Length < 260)
				throw new LockException(ELockError.ActivationError, "Error 101") ;
			if ((byte) byteData.ReadByte() != 1)
                throw new LockException(ELockError.ActivationError, "Error 102") ;

			var sig = new byte[256];
			byteData.Read(sig, 0, sig.Length);
			byte[] data;
			using ( var gzip = new System.IO.Compression.GZipStream(byteData, System.IO.Compression.CompressionMode.Decompress))
			{
				var lst = new List<byte>();
				while (true)
				{
					var nb = gzip.ReadByte();
					if (nb == -1)
						break;
					lst.Add((byte) nb);
				}
				data = lst.ToArray();
			}
			var rsa = GetRSA();
			if (rsa.VerifyData(data, System.Security.Cryptography.SHA512.Create(), sig) == false)
				throw new LockException(ELockError.ActivationError, "Error 103") ;
			
			outfile.Write(tup.Item2);
		}

		/// <summary>
		/// Adds the fingerprint line and the lease token that Stg.UpdateLease supplies.
		/// </summary>
		static void AppendSerialAuthentication ( this StringBuilder sb,string serialno )
		{
			sb.AppendLine ( Fingerprint(serialno) ) ;
			var sl = "" ;
			var exp = 0 ;
			Stg.UpdateLease ( serialno,ref sl,ref exp ) ;
			sb.AppendLine ( sl );
		}

		/// <summary>
		/// Returns a new provider holding only the embedded public key. Callers use it for
		/// VerifyData.
		/// </summary>
		static System.Security.Cryptography.RSACryptoServiceProvider GetRSA ()
		{
			var rsa = new System.Security.Cryptography.RSACryptoServiceProvider() ;
			var xml = "<RSAKeyValue><Modulus>rQ4Kb1HuHTYlMBqGsbtvt6aLfHWk0wCjLl73Ermpo/TJFhYqvcSimhPMWVzpuGbEHtXRqYd5zvRnKMN982ruC2m1pJS16b3DL1XzBEvzoxJRZh2gtG9H2O3hNUjoZpsqiuS9MXnUhVbU1MvSpM23tlrymX+71N8a+DCP1b9YEuvhEO86TQUW9te1LKfVKAjT3pAcnHQCQNnYRi9RSLUT7r8Raymm3yRkusqsMnleNBhD3CsJi0FZRQovSwhQbbuOUkRclAflxP+C32XbKidLJzydn9Gr+RjWamZk9SZCWWAMlG6izdwdYl0AT0tG6zPe0pje6NDa2QvLJk3KlSXCuw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" ;
			rsa.FromXmlString ( xml ) ;
			return rsa ;
		}

		/// <summary>
		/// Both session errors become SessionError. Codes not listed become Unknown, which
		/// CheckLease treats as a communication failure.
		/// </summary>
		internal static ELockError St ( this ERR err )
		{
			switch ( err )
			{
				case ERR.OK:
					return ELockError.OK ;
				case ERR.IncorrectProduct:
					return ELockError.InvalidProductName ;
				case ERR.InvalidSession:
				case ERR.SessionExpired:
					return ELockError.SessionError ;
				case ERR.ActivateLimitReached:
					return ELockError.IDExpired ;
				case ERR.Communication:
					return ELockError.ConnectionError ;
				case ERR.DBMissing:
					return ELockError.MissingLicenseFile ;
				case ERR.InvalidSerialNo:
					return ELockError.InvalidSerial ;
				case ERR.AuthorizationError:
					return ELockError.AuthorizationError ;
				case ERR.IncorrectToolVersion:
					return ELockError.UnsupportedClientVersion ;
				case ERR.UsedSerialNo:
					return ELockError.UsedSerialNo ;
				case ERR.InvalidSignature:
					return ELockError.SignatureChanged ;
				case ERR.RequestExpired:
					return ELockError.ActivationRequestExpired ;
				case ERR.InvalidLeaseToken:
					return ELockError.InvalidLicenseLease ;
				case ERR.SerialReleasedOrDeactivated:
					return ELockError.SerialDeactivated ;
				default:
					return ELockError.Unknown ;
			}
		}
	}
}
