/*
 * Builds a machine fingerprint from WMI hardware properties and keeps a per-serial installation ID
 * in the 32-bit registry view, under a key path derived from the serial. Fingerprint combines the
 * board serial (or BIOS values), the CPU identifier and, in some cases, a disk serial with the ID
 * that GetID reads from the machine hive first and the user hive second. GetID can also create a
 * fresh GUID-based ID. MarkIDExpired stamps the first path segment's default value so that later
 * reads report the ID as expired, and ReleaseID deletes that subtree. Every registry path comes
 * from RegPath, which throws on an empty serial before any key is opened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using Microsoft.Win32;
using Locking.API;

namespace Locking
{
	static partial class LUtil
	{
		#region Static Vars 
		
        #endregion

        #region HWKeys
        /// <summary>
        /// Convenience overload that drops the expiry flag.
        /// </summary>
        static string Fingerprint ( string serial )
		{
			return Fingerprint ( serial,out bool _ ) ;
		}
		/// <summary>
		/// GetID is called with creation off, so building a fingerprint never writes a new ID. For
		/// a version-2 ID the result has the form "V2:MBR=[..] CPU=[..] ID=[..] HD=[..]" before
		/// Clean is applied.
		/// </summary>
		static string Fingerprint ( string serial,out bool iExpired )
		{
			var mbID = BaseBoard ;
            if (string.IsNullOrEmpty(mbID))
                mbID = BIOS ;

			var id = GetID(serial,false,out iExpired) ;
			var fingerprint = $"MBR=[{mbID}] CPU=[{CPU}] ID=[{id.ID}]" ;
			// The disk serial is added for any ID of version 2 or above, and for version 1 only
			// when neither the board nor the BIOS gave a non-blank value.
			if ( id.Version >= 2 || string.IsNullOrWhiteSpace(mbID) )	//	V1 Algorithm failure
				fingerprint += $" HD=[{HardDisk}]" ;
			if ( id.Version >= 2 )
				fingerprint = $"V{id.Version}:{fingerprint}" ;
			return fingerprint.Clean();
		}
		static string GetValue(string wClass, string property)
		{
			return GetValues(wClass,property).FirstOrDefault() ;
		}
		/// <summary>
		/// Runs a WQL query and returns one string per instance. With nullcheck true, null property
		/// values are skipped; with false they become "", so positions follow instance order. An
		/// exception while reading one instance skips only that instance. If nothing was collected,
		/// a single "" is added, so GetValue returns "" rather than null when there are no results.
		/// </summary>
		static List<string> GetValues(string wClass, string property,bool nullcheck=true)
		{
			var lst = new List<string>();
			var searcher = $"SELECT {property} FROM {wClass}" ;
			using ( var mos = new ManagementObjectSearcher(searcher) )
			{
				using ( var moc = mos.Get() ) 
				{
					foreach ( ManagementObject mo in moc )
					{
						// Each ManagementObject is disposed once its property has been read.
						using (mo)
						{
							try
							{
								var v = mo[property];
                                if (!nullcheck)
                                    lst.Add(v?.ToString() ?? "");
								else if ( v != null )
                                	lst.Add ( v.ToString() ) ;
								continue ;
							}
							catch {} ;
						}
					}
					if ( lst.Count == 0 )
						lst.Add ( "" ) ;
				}
			}
			return lst; 
		}
		/// <summary>
		/// With exactly one drive, its serial is used. Otherwise the position of the first drive
		/// whose MediaType contains "fixed" (case-insensitive) selects the serial by position.
		/// Blank results then fall back to the first non-null Win32_DiskDrive serial, and then to
		/// Win32_PhysicalMedia.
		/// </summary>
		public static string HardDisk
		{
			get
			{
				var hd = "" ;
				var hdlst = GetValues("Win32_DiskDrive","SerialNumber",nullcheck:false) ;
				if ( hdlst.Count == 1 )
					hd = hdlst[0] ;
				else
				{
					var ndx = GetValues ( "Win32_DiskDrive","MediaType" ).FindIndex ( x => x.IndexOf ( "fixed",StringComparison.OrdinalIgnoreCase ) >= 0 ) ;
					if ( ndx >= 0 )
						hd = hdlst[ndx] ;
				}
				if ( string.IsNullOrWhiteSpace(hd) )
					hd = GetValue("Win32_DiskDrive","SerialNumber") ;
				if ( string.IsNullOrWhiteSpace(hd) )
					hd = GetValue("Win32_PhysicalMedia","SerialNumber") ;
				return hd ;
			}
		}
		static string BaseBoard
		{
			get
			{
				return GetValue("Win32_BaseBoard","SerialNumber") ;
			}
		}

		/// <summary>
		/// Uses the BIOS serial. If that is "", it joins SMBIOSBIOSVersion and IdentificationCode
		/// instead.
		/// </summary>
		static string BIOS
		{
			get
			{
				var bios = GetValue("Win32_BIOS","SerialNumber");
				if ( bios == "" )
					bios = GetValue("Win32_BIOS","SMBIOSBIOSVersion")+GetValue("Win32_BIOS","IdentificationCode") ;
				if ( bios == "" )
					bios = GetValue("Win32_BIOS","SerialNumber") ;
				return bios ;
			}
		}

		/// <summary>
		/// Tries UniqueId, then ProcessorId, then Name joined with MaxClockSpeed by a colon.
		/// </summary>
		static string CPU
		{
			get
			{
				var cpu = GetValue("Win32_Processor","UniqueId");
				if ( cpu == "" )
					cpu = GetValue("Win32_Processor","ProcessorId");
				if ( cpu == "" )
					cpu = GetValue("Win32_Processor","Name")+":"+GetValue("Win32_Processor","MaxClockSpeed") ;
				if ( cpu == "" )
					cpu = GetValue("Win32_Processor","Manufacturer")+":"+GetValue("Win32_Processor","MaxClockSpeed") ;
				return cpu ;
			}
		}
		#endregion

		#region ID Management		 
		/// <summary>
		/// Wraps MarkIDExpired and turns any exception into false. msg keeps whatever text
		/// MarkIDExpired had already set.
		/// </summary>
		static bool SetIDExpired ( string serial,ref string msg,bool admin  )
		{
			try
			{
				return MarkIDExpired ( serial,ref msg,admin ) ;
			}
			catch 
			{
			}
			return false ;
		
		}
		/// <summary>
		/// Writes the current file time as the default value of the first-segment key; GetID treats
		/// a non-empty default value there as expired. Returns false with "Invalid or incomplete
		/// installation" when the key is absent, and with "Admin rights denied" on any exception,
		/// such as lacking write access to the machine hive.
		/// </summary>
		internal static bool MarkIDExpired ( string serialno,ref string errmsg,bool machine )
		{
			var hive = machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser ;
			var bSuccess = false ;
			// Only the first segment is used, so the ID value stored deeper in the subtree stays
			// in place.
			var path1 = "Software\\Microsoft\\Win32_DBDriver\\x86Binding\\" + RegPath(serialno)[0] ;
			try
			{
				using ( var reg = RegistryKey.OpenRemoteBaseKey ( hive,"",RegistryView.Registry32 ) )
				{
					var key = reg.OpenSubKey ( path1,true ) ;
					if ( key == null )
					{
						errmsg = "Invalid or incomplete installation" ;
						return false ;
					}
					using ( key )
					{
						var stamp = DateTime.Now.ToFileTime().ToString() ;
						key.SetValue ( "",stamp ) ;
					}
				}
				bSuccess = true ;
			}
			catch
			{
				errmsg = "Admin rights denied" ;
			}
			return bSuccess ;
		}
		/// <summary>
		/// First tries the user and machine hives together; if that returns false or throws, it
		/// retries with the user hive only.
		/// </summary>
		static bool ReleaseID ( string serial )
		{
			try
			{
				if ( ReleaseID ( serial,admin:true) )
	    			return true ;
			}
			catch
			{
			}
			return ReleaseID ( serial,admin:false ) ;
		}
		/// <summary>
		/// Deletes the first-segment subtree from the user hive and, when admin is set, also from
		/// the machine hive.
		/// </summary>
		static bool ReleaseID ( string serial,bool admin )
		{
			var path = RegPath(serial) ;
			var path1 = "Software\\Microsoft\\Win32_DBDriver\\x86Binding\\" + path[0] ;
			var bSuccess = false ;
			//	User
			using ( var reg1 = RegistryKey.OpenRemoteBaseKey ( RegistryHive.CurrentUser,"",RegistryView.Registry32 ) )
			{
				try
				{
					reg1.DeleteSubKeyTree ( path1 ) ;
					bSuccess = true ;
				}
				catch
				{
				}
			}
			if ( admin )
			{
				// When admin is set, the result is reset so it reflects only the machine-hive
				// deletion.
				bSuccess = false ;
				// local machine
				using ( var reg2 = RegistryKey.OpenRemoteBaseKey ( RegistryHive.LocalMachine,"",RegistryView.Registry32 ) )
				{
					try
					{
						reg2.DeleteSubKeyTree ( path1 ) ;
						bSuccess = true ;
					}
					catch
					{
					}
				}
			}
			return bSuccess ;
		}
		/// <summary>
		/// The machine-hive result is used only when its ID is OK. Any exception there, including
		/// the LockException raised when creation fails, is swallowed, and the user hive is tried
		/// next.
		/// </summary>
		static IID GetID ( string serial,bool iCreateNew,out bool iExpired )
		{
			try
			{
				var a = GetID ( serial,iCreateNew,out iExpired,machine:true) ;
				if ( a.OK )
					return a ;
			}
			catch
			{
			}
			return GetID ( serial,iCreateNew,out iExpired,machine:false ) ;
		}
		/// <summary>
		/// Reads the ID, stored as a base64 GUID, from the default value of the full-path key, and
		/// its version from "V". A version outside 1..IDVersion falls back to 1. With
		/// iCreateNewRenew set, a missing or expired ID is replaced by a new GUID at IDVersion and
		/// the expiry mark is cleared. The returned IID carries "" when no ID exists.
		/// </summary>
		static IID GetID(string serial,bool iCreateNewRenew,out bool iExpired,bool machine )
		{
            var v = 1 ;
			var hive = (int)( machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser) ;
			var path = RegPath(serial) ;
			var id = "";
			var path0 = "Software\\Microsoft\\Win32_DBDriver\\x86Binding\\";
			var path1 = path0 + path[0] ;
            // If RegPath returned ["AAAAAAAAAA","BBBBBBBBBB"], path1 ends in "AAAAAAAAAA" and
            // path2 ends in "AAAAAAAAAA\BBBBBBBBBB".
            var path2 = path0 + string.Join("\\",path) ;
			using ( var reg = RegistryKey.OpenRemoteBaseKey((RegistryHive)hive,"",RegistryView.Registry32))
			{
				RegistryKey keyCheck = null ;
				try
				{
					keyCheck = reg.OpenSubKey ( path2 ) ;
				}
				catch 
				{
				}
                if ( keyCheck != null )
                {
        			id = keyCheck.GetValue("")?.ToString() ;
	    			// A whitespace-only value counts as no ID.
	    			if ( id != null && id.Trim().Length == 0 )
		    			id = null ;
			    	var ver = keyCheck.GetValue ( "V" )?.ToString() ?? "" ;
    				if ( !ver.IsBlank() )
    					v = Convert.FromBase64String(ver).ToN() ;
	    			if ( v <= 0 || v > IDVersion )
		    			v = 1 ;
                }
				iExpired = false ;
				var key2 = reg.OpenSubKey(path1);
				if ( key2 == null )
				{
					// Without the first-segment key, the ID is treated as absent even when the
					// deeper key exists.
					id = null ;
				}
				else
				{
					using (key2)
					{
						iExpired = ( string.IsNullOrEmpty(key2.GetValue("","")?.ToString()) == false );
					}
				}
				// When renewing, an ID marked as expired is discarded so that a new one is
				// generated below.
				if ( iExpired && iCreateNewRenew )
					id = null ;
				if ( iCreateNewRenew )
				{
					if ( keyCheck == null || id == null )
					{
                        v = IDVersion ;
						try
						{
                            if ( keyCheck != null )
                                reg.DeleteSubKey ( path2,false ) ;

                            keyCheck = reg.CreateSubKey(path2);
							keyCheck.SetValue ( "",Convert.ToBase64String(Guid.NewGuid().ToByteArray() ));
                            keyCheck.SetValue ( "V",Convert.ToBase64String ( v.ToB() ) ) ;
									  // path1 is a parent of path2, so the CreateSubKey call above
									  // guarantees this key exists. Clearing its default value
									  // removes the expiry mark.
									  key2 = reg.OpenSubKey ( path1,true ) ;
									  using (key2)
									  {
											key2.SetValue ( "","");
									  }
                            iExpired = false;
						}
						catch 
						{
							// Any failure while deleting, creating or writing keys surfaces as an
							// AuthorizationError that asks for administrator rights.
							throw new LockException(ELockError.AuthorizationError,"Please run this application as system administrator to (re)activate licensing.") ;
						}
					}
				}
                if ( keyCheck != null )
                {   
				    using (keyCheck)
				    {
					    // Re-reads the value so that a freshly created ID is the one returned.
					    id = keyCheck.GetValue("")?.ToString();
				    }
                }
				var gid = id == null ? "" : new Guid(Convert.FromBase64String((string)id)).ToString() ;

                return new IID ( v,gid ) ;
			}
		}
		/// <summary>
		/// Base64-encodes the serial's bytes (via ToB), uppercases the result and cuts it into
		/// 10-character segments, dropping any shorter remainder. For example, 24 base64 characters
		/// give two segments, and the last 4 characters are dropped.
		/// </summary>
		static List<string> RegPath ( string serial )
		{
			if ( string.IsNullOrEmpty(serial) )
				throw new LockException(ELockError.InvalidSerial) ;
			var lst = new List<string>() ;
			var str = Convert.ToBase64String(serial.ToB()).ToUpper() ;
			var ndx = 0 ;
			var size = 10 ;
			var n = str.Length/size ;
			for ( int i = 0 ; i < n ; i++ )
			{
				lst.Add ( str.Substring(ndx,size) ) ; 
				ndx += size ;
			}
			return lst ;
		}
		/// <summary>
		/// Formats the exception type, message, inner exception and stack trace (cut to 2048
		/// characters) into the shared Errors list, which RunEmailPopup can later attach to a mail.
		/// </summary>
		static void RecordError ( Exception ex )
		{
			if ( ex == null )
				return ;
			var sb = new StringBuilder() ;
			sb.AppendLine ( "Exception: " + ex.GetType()?.ToString() );
            sb.AppendLine ( "Msg: " + ex.Message );
            if ( ex.InnerException != null )
                sb.AppendLine ( "Inner: " + ex.InnerException.GetType()?.ToString() + ", " + ex.InnerException.Message );
            var trace = ex.StackTrace ;
            if (trace.Length>2048)
                trace = trace.Substring(0,2048) ;
            sb.AppendLine("Trace: " + trace);
            sb.AppendLine();
			Errors.Add ( sb.ToString() ) ;
		}
		
		#endregion

	}
}
