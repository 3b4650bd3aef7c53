/*
 * Implements the ILock contract twice. LocalLock reads a signed, gzip-compressed license file and
 * counts feature seats in memory, while RemoteLock forwards each call to a license service through
 * Client.Perform using a session token. LockBase holds the shared properties and default session
 * methods that do nothing and report success. LocalLock.LoadFrom verifies the signature, parses
 * products and features, matches this machine's fingerprint and then checks expiry and, for leased
 * licenses, the lease; CheckSession later reloads the file to pick up changes. RemoteLock caches
 * the BeginSession reply and product details in Stg for explicit sessions, and retries a call once
 * with a new session when the service rejects the current one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Locking.API;
using Locking.Net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Locking
{
	static partial class LUtil
	{
		#region LockBase 
		
		/// <summary>
		/// Status starts as Unknown, Expiry as MinValue and Version as 1 until a subclass loads
		/// real data.
		/// </summary>
		internal abstract class LockBase : ILock
		{
            public LockBase()
			{
				Status = ELockError.Unknown ;
				Expiry = DateTime.MinValue ;
				Version = 1 ;
			}
					
        	public abstract ELockError CheckProduct ( int product, int version ) ;
        	public virtual  bool BeginSession ()
        	{
        		return true ;
        	}
        	public virtual ELockError CheckSession ()
        	{
        		return ELockError.OK ;
        	}
        	public virtual bool EndSession ()
        	{
        		return true ;
        	}
        	public virtual bool Check( int product, int feature )
        	{
         		return Check ( product,feature,out var _ ) ;
        	}
        	public abstract bool Check(int product, int feature,out ulong caps);
        	public abstract bool Take(int product, int feature);
        	public abstract bool Release(int product, int feature) ;
        	public abstract string GetData ( string schema,string args ) ;

			#region Properties
			public int ProductID { get; protected set; }
			public string ProductName { get; protected set; }
			public int ProductVersion { get; protected set; }
			public string Serial { get; protected set; }
			public DateTime Expiry { get; protected set; }
			public string Email { get; protected set; }
			public string User { get; protected set; }
			public string Pool { get; protected set; }
			public EFlags Flags { get; protected set; }
			public int Version { get; protected set; }
			/// <summary>
			/// Unlike the other properties, Status has a public setter; GetLicense writes it
			/// directly when loading fails.
			/// </summary>
			public ELockError Status { get; set; }
			#endregion

		}
		
		#endregion

		#region LocalLock : LockBase - Product|Feature logic

		/// <summary>
		/// Products and features come from the license file. Used counts exist only in this
		/// instance and are never written back.
		/// </summary>
		internal class LocalLock : LockBase
		{
			readonly LockFile mFile;
            /// <summary>
            /// Write time of the file when it was last loaded. CheckSession compares it with the
            /// current write time to detect a changed file.
            /// </summary>
            private DateTime mFileTime ;
            private string Lease ;
            private int LeaseExpiry ;
            /// <summary>
            /// Expiry as read from the file, before a lease may shorten it. CheckLease and
            /// CheckSession restore Expiry from this value.
            /// </summary>
            private DateTime? mOrgExpiry ;
            /// <summary>
            /// Revision stamp from files of format version 2 or higher. CheckLease compares it with
            /// the server's revision to decide whether to renew.
            /// </summary>
            public int TSModified;

			internal List<Product> Products = new List<Product>() ;
			internal List<Feature> Features = new List<Feature>() ;
			
			public LocalLock(LockFile file )
			{
				mFile = file ;
                mFileTime = file.GetWriteTime();
			}

        	/// <summary>
        	/// Fixed-width table of features with seats. When any feature has both an expiry and
        	/// seats, a five-column layout is used. Otherwise the four-column format has no slot
        	/// for the fifth argument, so the Expiry header and values do not appear.
        	/// </summary>
        	public string UsageSummary
        	{
        		get
        		{
                    var fmt = "{0,-20} {1,-20} {2,-8} {3,-8}" ;
                    if ( Features.Any ( x => ( x.Expiry > 0 && x.Available > 0 ) ) )
                        fmt = "{0,-16} {1,-16} {2,-6} {3,-6} {4,-8}" ;
                    var sb = new System.Text.StringBuilder();
        			sb.AppendFormat(fmt,"Feature","Product","Seats","Used","Expiry") ;
        			sb.AppendLine();
        			sb.AppendFormat ( "".PadLeft(65,'=') );
        			sb.AppendLine();
        			foreach ( var F in Features.OrderBy(x=>x.ProductID).ThenBy(x=>x.Name) )
        			{
                        // Features with 0 or 9999 seats, or with an empty name, are left out.
                        if ( F.Available == 0 || F.Available == 9999 )
                            continue ;

						var name = F.Name ;
						if ( name == "" )
							continue ;
						var P = Products.First ( p=>p.ID==F.ProductID ) ;
                        var exp = ( F.Expiry > 0 && F.Available > 0 ) ? $"{F.Expiry}" : "" ;
        				sb.AppendFormat ( fmt,name,P.Name,F.Available,F.Used,exp) ;
        				sb.AppendLine();
		        	}
		        	return sb.ToString() ;
        		}
        	}
			/// <summary>
			/// Matches on Product.ProductID. A MaxVersion of 0 or a requested version of 0 means no
			/// limit; for example, MaxVersion 3 with version 4 gives UnsupportedProductVersion.
			/// </summary>
			public override ELockError CheckProduct ( int product, int version )
			{
				var err = ELockError.OK ;
				var p = Products.FirstOrDefault(x=>x.ProductID==product) ;
				if ( p == null || ( p.MaxVersion > 0 && version > 0 && p.MaxVersion < version ) )
					err = ELockError.UnsupportedProductVersion ;
				return err ;
			}
			public override bool Check ( int product, int feature,out ulong caps )
			{
            	return Check ( product,feature,out caps,out var _ ) ;
			}
			/// <summary>
			/// caps and alloted are filled whenever the feature exists, even if it has expired or
			/// has no free seat, so callers still see them when the result is false.
			/// </summary>
			internal bool Check ( int product, int feature,out ulong caps,out int alloted )
			{
				caps = 0U ;
				alloted = 0 ;
				if ( Find ( product,feature,out var P,out var F ) )
				{
					alloted = F.Available ;
					caps = F.Caps ;
					if ( IsExpired(F) )
						return false ;
					return F.Used < F.Available ;
				}
				return false ;
			}
		
			public override bool Take ( int product, int feature )
			{
				return Take ( product,feature,out var _ ) ;
			}
		
			/// <summary>
			/// Checks run in order: the feature exists, a seat is free, the feature has not
			/// expired. Used is incremented only after all three pass.
			/// </summary>
			internal bool Take ( int product, int feature,out int alloted )
			{
				alloted = 0 ;
				if ( Find ( product,feature,out var P,out var F ) == false )
					return false ;
				alloted = F.Available ;
				if ( F.Used >= F.Available )
					return false ;
				if ( IsExpired(F) )
					return false ;
				F.Used++ ;
				return true ;
			}
		
            /// <summary>
            /// Expiry is a yyyyMMdd integer compared with Today; 0 and 99999 mean no expiry.
            /// Because one is added to the stamp, an expiry stamp E fails only when Today is
            /// greater than E+1.
            /// </summary>
            private bool IsExpired ( Feature F )
            {
                return ( F.Expiry > 0 && F.Expiry != 99999 && LUtil.Today > F.Expiry+1 ) ;
            }

			/// <summary>
			/// Fails when the feature is unknown or holds no seats, so Used never drops below zero.
			/// </summary>
			public override bool Release ( int product, int feature )
			{
				if ( Find ( product,feature,out var P,out var F) == false )
					return false ;
				if ( F.Used <= 0 )
					return false ;
				F.Used-- ;
				return true ;
			}

			public override ELockError CheckSession ()
			{
                bool iExpiryWasExtended = false ;
                try
                {
                    // SerialDeactivated and SignatureChanged are kept as they are; the file is not
                    // reloaded.
                    if ( NeedsRestart )
                        return Status ;
                    if ( mFile.Exists == false )
                        return (Status = ELockError.MissingLicenseFile) ;
                    // If the file has not changed and the network date is past the original
                    // expiry, the result is LicenseExpired without reloading.
                    if ( mFileTime == mFile.GetWriteTime() && mOrgExpiry.HasValue && Locking.Net.NetTime.Now().Date > mOrgExpiry.Value )
                        return (Status = ELockError.LicenseExpired) ;
                    // Reloads the file with validateOnly set. When the serial matches, the fresh
                    // lock's lease data and Status are copied into this one; a different serial
                    // falls through and keeps the current Status.
                    var lic = LUtil.GetLicense(mFile,true) as LocalLock; 
                    if ( lic == null  )
                        return (Status = ELockError.LicenseCorrupted) ;
                    if ( this.Serial == lic.Serial )
                    {
                        if ( mFileTime != lic.mFileTime )
                        {
                            this.Lease = lic.Lease ;
                            this.LeaseExpiry = lic.LeaseExpiry ;
                            this.mOrgExpiry = lic.mOrgExpiry ;
                            this.TSModified = lic.TSModified ;
                            this.mFileTime = lic.mFileTime ;
                        }
                        // A changed file expiry is adopted and marked, so the finally block does
                        // not overwrite it with the old original.
                        if ( this.mOrgExpiry != lic.Expiry )
                        {
                            this.Expiry = lic.Expiry ;
                            iExpiryWasExtended = true ;
                        }
                        return Status = lic.Status ;
                    }
                }
                catch ( LockException ex )
                {
                    return (Status = ex.Error) ;
                }
                catch
                {
                }
                finally
                {
                    // On success, Expiry returns to the file's original value unless it was just
                    // updated. On failure, when the expiry itself still passes, Expiry is set to
                    // the epoch in local time, so the lock shows as past its end.
                    if ( Status.OK() )
                    {
                        if ( mOrgExpiry.HasValue && ( iExpiryWasExtended == false ) )
                            Expiry = mOrgExpiry.Value ;
                    }
                    else if ( CheckExpiry().OK() )
                        Expiry = 0.TS2DT() ;
                }
				return Status ;
			}
			
			bool NeedsRestart
			{
				get
				{
					return Status == ELockError.SerialDeactivated || Status == ELockError.SignatureChanged ;
				}
			}

			/// <summary>
			/// Emits [BASIC], [PRODUCTS] and [FEATURES] sections in the order requested, matching
			/// names case-insensitively and ignoring unknown ones. Sections end with a blank line,
			/// and all lines are joined with "\n". In BASIC, flag names are lowercased and spaces
			/// removed, with commas becoming "|"; for example, "Leased, Floating" becomes
			/// "leased|floating".
			/// </summary>
			public override string GetData(string schema="",string args="")
			{
				if ( schema.IsBlank() )
					schema = "Basic,Products,Features" ;
				var schemas = schema.Split(',').Select(x=>x.Trim().ToUpper()).ToArray() ;
				var lines = new List<string>() ;
				foreach ( var S in schemas )
				{
					switch ( S )
					{
						case "BASIC":
						{
							lines.Add ( $"[{S}]" ) ;
							var f = ( Flags == EFlags.None ) ? "" : Flags.ToString().ToLower().Replace(" ","").Replace(',','|');
							var n = f ;
							lines.Add ( "Serial,Expiry,Flags,User,Email,Product,ProductVersion,Status" );
							var s = Status == ELockError.OK ? "OK" : Status.ToString() ;
							lines.Add ( DataLib.ToCSV(new object[] { this.Serial,LUtil.DStamp(Expiry),n,this.User,this.Email,this.ProductName,this.ProductVersion,s } ) );
							lines.Add ( "" ) ;
							continue ;
						}
						case "PRODUCTS":
						{
							lines.Add ( $"[{S}]" ) ;
							lines.Add ( "ID,Name,MaxVersion" );
							lines.AddRange(Products.Select ( p => $"{p.ProductID},{p.Name},{p.MaxVersion}" )) ;
							lines.Add ( "" ) ;
							continue ;
						}
						case "FEATURES":
						{
							lines.Add ( $"[{S}]" ) ;
							lines.Add ( "ID,Name,ProductID,Seats,Used,Expiry,Caps" );
							foreach (var F in Features.OrderBy(x => x.ProductID).ThenBy(x => x.FeatureID))
							{
								if (F.Available == 9999)
									continue;
								var name = F.Name;
								if (name == "")
									continue;
								var P = Products.First ( p=>p.ID==F.ProductID ) ;
								if ( P == null )
									continue ;
								var exp = F.Expiry > 0 ? $"{F.Expiry}" : "" ;
								lines.Add ( DataLib.ToCSV(new object[] { F.FeatureID,name,P.ProductID,F.Available,F.Used,exp,F.Caps } ) ) ;
							}
							lines.Add ( "" ) ;
							continue ;
						}
					}
				}
				return string.Join("\n",lines) ;
			}
			#region Helpers

			/// <summary>
			/// The product is found by its ProductID, then the feature by that product's internal
			/// ID together with FeatureID. A product of 0 or less, or a negative feature, fails at
			/// once; feature 0 is accepted.
			/// </summary>
			bool Find ( int product, int feature,out Product P,out Feature F )
			{
				F = null ;
				P = null ;
				if ( product <= 0 )
					return false ;
				if ( feature < 0 )
					return false ;
				
				P = Products.FirstOrDefault ( x=>x.ProductID==product ) ;
				if ( P == null )
					return false ;
                var pid = P.ID ;
				F = Features.FirstOrDefault ( x=> ( x.ProductID == pid && x.FeatureID == feature ) ) ;
				return ( F != null ) ;
			}

			/// <summary>
			/// Reads line by line, in this order: format version, product ID, serial, flags,
			/// expiry, pool, product version, a revision for format versions above 1, then counted
			/// blocks of products (3 lines each), features (7 lines each) and fingerprints. Parse
			/// exceptions propagate to GetLicense, which turns them into a status.
			/// </summary>
			internal void LoadFrom(Stream stm, bool validateOnly)
			{
                byte[] data ;
				Status = LoadData ( stm,out data ) ;
				if ( Status != ELockError.OK )
					return ;
				var lines = data.ToS().ToLines() ;
				if ( lines == null || lines.Length < 4 || ( int.TryParse ( lines[0],out var version ) == false ) )
				{
					Status = ELockError.UnsupportedDBVersion ;
					return ;
				}
				var ndx = 1 ;
				ProductID = int.Parse ( lines[ndx++] );
				this.Serial = lines[ndx++] ;
				int.TryParse ( lines[ndx++],out var flags ) ;
				Flags = (EFlags)flags ;
				var strExp = lines[ndx++] ;
				Pool = lines[ndx++] ;
				int.TryParse ( lines[ndx++],out var pv ) ;
				ProductVersion = pv ;
                if ( version > 1 )
                    int.TryParse ( lines[ndx++],out this.TSModified ) ;

                // A blank expiry leaves Expiry at the constructor's MinValue. The string "0" also
                // parses, to MinValue.
                if ( strExp.IsBlank() == false )
				{
					if ( strExp.ParseDate(out var _exp) == false )
					{
						Status = ELockError.InvalidOrDamagedData ;
						return ;
					}
					mOrgExpiry = this.Expiry = _exp ;
				}
				var count = int.Parse ( lines[ndx++] );
				for ( int i = 0 ; i < count ; i++ )
				{
					var P = new Product()
					{
						ID = int.Parse(lines[ndx++]),
						Name = lines[ndx++],
						ProductID = int.Parse(lines[ndx++])
					};
					// The product whose internal ID equals the file's product ID supplies
					// ProductName and takes ProductVersion as its MaxVersion.
					if ( P.ID == ProductID )
					{
						ProductName = P.Name ;
						P.MaxVersion = ProductVersion ;
					}
					Products.Add ( P ) ;
				}
				count = int.Parse ( lines[ndx++] );
				for ( int i = 0 ; i < count ; i++ )
				{
					var F = new Feature()
					{
						ID = int.Parse(lines[ndx++]),
						Name = lines[ndx++],
						ProductID = int.Parse(lines[ndx++]),
						FeatureID = int.Parse(lines[ndx++]),
						Available = int.Parse(lines[ndx++])
					};
					F.Caps = ulong.Parse(lines[ndx++]);
					int.TryParse(lines[ndx++],out F.Expiry);
					Features.Add ( F ) ;
				}
				// The fingerprint is computed once and also reports whether the installation ID is
				// marked as expired.
				var fp = Fingerprint(this.Serial,out var iExpired ) ;
				if ( iExpired )
					Status = ELockError.IDExpired ;
				var found = false ;
				var cnt = int.Parse ( lines[ndx++] );
				for ( int i = 0 ; i < cnt ; i++ )
				{
					// User, Email and the lease lines are read only after a fingerprint line that
					// matches this machine.
					if ( lines[ndx++] == fp )
					{
						User = lines[ndx++] ;
						Email = lines[ndx++] ;
						if ( version >= 2 )
						{
							if ( Flags.HasFlag(EFlags.Leased) )
							{
    							int.TryParse ( lines[ndx++],out var expdate ) ;
								Lease = lines[ndx++] ;
								int.TryParse ( lines[ndx++],out this.LeaseExpiry ) ;
								// Stg.UpdateLease may replace the lease token and lease expiry
								// read from the file.
								Stg.UpdateLease ( Serial,ref this.Lease,ref this.LeaseExpiry,true) ;
							}
						}
						found = true ;
					}
				}
				// A missing fingerprint match overrides IDExpired. Otherwise IDExpired is kept,
				// and Unknown becomes OK.
				if ( found == false )
					Status = ELockError.SignatureChanged ;
				else if ( Status == ELockError.Unknown )
					Status = ELockError.OK ;
				// Expiry and then the lease are checked only while Status is still OK, and the
				// lease check may itself trigger a renewal.
				if ( Status.OK() ) 
					Status = CheckExpiry() ;
                if ( Status.OK() )
                    Status = CheckLease ( validateOnly ) ;
			}

			/// <summary>
			/// Compares the network date with Expiry. With Expiry still at MinValue, the result is
			/// SerialExpired.
			/// </summary>
			ELockError CheckExpiry ()
			{
                if ( Locking.Net.NetTime.Now().Date > Expiry )
					return ELockError.SerialExpired ;
				return ELockError.OK ;
            }

			/// <summary>
			/// Only leased licenses are checked. A renewal is attempted from seven days before the
			/// lease end; for example, if the lease ends on day 20, renewals start on day 13.
			/// Otherwise, the server revision may be queried, and a revision different from
			/// TSModified triggers renewal. A successful renewal returns LicenseUpdated, which
			/// makes GetLicense reload. Communication failures are tolerated, and an ended lease
			/// caps Expiry.
			/// </summary>
			ELockError CheckLease ( bool validateOnly )
			{
				if ( Flags.HasFlag(EFlags.Leased) == false )
					return ELockError.OK ;
                var now = Locking.Net.NetTime.Now() ;
			    if ( mOrgExpiry.HasValue )
					Expiry = mOrgExpiry.Value ;
				var bDoRenew = false ;
				var ldate = LeaseExpiry.TS2DT().Date ;
				var err = ELockError.OK ;
				try
				{
                    bool iCheckOK = Stg.IsLeaseCheckIntervalOK(Serial, out int eoldts);
                    var chkdate = ldate.AddDays(-7);

                    if (chkdate <= now.Date)
                        bDoRenew = ( validateOnly == false || iCheckOK ) ;
            		if ( bDoRenew == false )
					{
						if ( validateOnly || eoldts==0)
						{
							if ( iCheckOK )
							{
								Stg.UpdateLastLeaseCheck(Serial) ;
								err = LUtil.GetLicenseRevision(Serial,out int rv ) ;
								if ( rv > 0 )
									bDoRenew = ( rv != TSModified) ;
								if ( IsCommunicationError ( err ) )
								    err = ELockError.OK ;
                                Stg.SetLastError ( Serial,err ) ;
								if ( err.OK() == false )
									return err ;
							}
						}
						else if ( ( err = Stg.GetLastError(Serial)).OK() == false )
							bDoRenew = true ;
					}
					if ( bDoRenew == false )
					{
						if ( chkdate > now.Date )
							return err ;
					}
					else
					{
						//	Renew licence
	                    Stg.UpdateLastLeaseCheck(Serial) ;
						if ( LUtil.Renew(Serial,LockFile) ) 
						{
							Stg.SetLastError ( Serial,ELockError.OK ) ;
							return ELockError.LicenseUpdated ;
						}
					}
				}
				catch ( LockException ex )
				{
					if ( IsCommunicationError ( ex.Error ) == false )
						err = ex.Error ;
				}
				catch
				{
				}
				if ( err.OK() )
				{
					if ( ldate > now.Date )
						return ELockError.OK ;
					ldate = LeaseExpiry.TS2DT().Date ;
					if ( ldate > now.Date )
						return ELockError.OK ;
				}
				if ( err.OK() == false )
					return err ;			
				//	(LeaseExpiry<Now) || ( Remote < LeaseExpiry )
				var newexp = ldate.AddDays ( LeasePeriod ) ;
				if ( newexp < this.Expiry )
					Expiry = newexp ;
				if ( CheckExpiry().OK() )
					return ELockError.OK ;
				return ELockError.LicenseLeaseExpired ;
			}
			/// <summary>
			/// Unknown counts as a communication failure, so an unexplained server problem does not
			/// fail the lease check.
			/// </summary>
			static bool IsCommunicationError ( ELockError err )
			{
				return ( err == ELockError.ConnectionError || err == ELockError.CommunicationError || err == ELockError.Unknown ) ;
			}
			
			internal LockFile LockFile => mFile ;
			/// <summary>
			/// Expects version byte 1, then a 256-byte signature, then a gzip payload. The
			/// signature is verified with SHA-512 over the decompressed bytes, using the key from
			/// GetRSA.
			/// </summary>
			static ELockError LoadData ( Stream stm,out byte[] data )
			{
				data = null ;
				if ( stm.ReadByte() != 1 )
					return ELockError.UnsupportedDBVersion ;
				var sign = new byte[256] ;
				stm.Read ( sign,0,sign.Length ) ;
				using ( var gzip = new System.IO.Compression.GZipStream(stm, System.IO.Compression.CompressionMode.Decompress) )
				{
					using ( var dstm = new MemoryStream() )
					{	
						gzip.CopyTo ( dstm ) ;
						dstm.Position = 0 ;
						data = dstm.ToArray() ;
					}
				}
				var rsa = LUtil.GetRSA() ;
				if ( rsa.VerifyData(data,System.Security.Cryptography.SHA512.Create(),sign) == false )
					return ELockError.InvalidOrDamagedData ;
				return ELockError.OK ;
			}
			
			/// <summary>
			/// ID is the file's internal key that features refer to; ProductID is the number
			/// callers pass in.
			/// </summary>
			internal class Product
			{
				public int ID ;
				public int ProductID ;
				public string Name ;
				public int MaxVersion ;
				public override string ToString ()
				{
        			return Name ;
				}
			}
			internal class Feature 
			{
    			public int ID ;
				public string Name ;
				public ulong Caps ;
				public int Available ;
				public int ProductID ;
				public int FeatureID ;
				public int Used ;
                /// <summary>
                /// Expiry as a yyyyMMdd integer, with 0 or 99999 meaning no expiry.
                /// </summary>
                internal int Expiry ;
				public override string ToString ()
				{
        			return Name ;
				}
			}
			
			#endregion
		}

		#endregion
		
		#region Remote Lock -  Service Calls
		
		internal class RemoteLock : LockBase
		{
			ELockSession mSessionType ;
			string StoreName ;

            private string mToken ;
			/// <summary>
			/// The setter also copies the token into a process-level environment variable.
			/// </summary>
			private string Token 
			{
				get { return mToken ; }
				set
				{
                    mToken = value ;
                    Environment.SetEnvironmentVariable ( "AegisSessionID", mToken, EnvironmentVariableTarget.Process);
				}
			}

			LockUrl mUrl ;
			/// <summary>
			/// The cache name hashes the URL, the entry assembly's name and code base, and the
			/// lock-instance environment variable, so these separate programs and instances.
			/// Explicit sessions preload cached product details.
			/// </summary>
			public RemoteLock ( LockUrl url,ELockSession session )
			{
				mUrl = url ;
				mSessionType = session ;
				var asm = Assembly.GetEntryAssembly() ;
				var lid = Environment.GetEnvironmentVariable("AegisLockInstance") ?? "";
				var key = Tuple.Create ( mUrl.GetHashCode(),asm?.FullName,asm?.CodeBase,lid ).GetHashCode() ;
				StoreName = "Cache" + key.ToString() ;
				if ( session == ELockSession.Explicit )
					LoadFromCache() ;

				Status = ELockError.Unknown ;
				Expiry = DateTime.MinValue ;
			}
			public override bool BeginSession ()
			{
				var res = Do(OP.BeginSession) ;
				return ( res.Item1.IsOK() ) ;
			}
			public override ELockError CheckSession ()
			{
				var res = Do(OP.QuerySession) ;
				return res.Item1.St() ;
			}
			public override bool EndSession ()
			{
				var res = Do(OP.EndSession) ;
				return ( res.Item1.IsOK() ) ;
			}
			/// <summary>
			/// A null reply gives ConnectionError. On OK, the details are cached under the "_1"
			/// name and parsed; a license without the Floating flag gives IncorrectLicenseType,
			/// combined with OK. Status changes only on error, and the returned Status may come
			/// from LoadDetails.
			/// </summary>
			public override ELockError CheckProduct ( int product, int version )
			{
				var res = Do ( OP.CheckProduct,product,version ) ;
    			if ( res == null )
				{
					Status = ELockError.ConnectionError ;
					return Status ;
				}
				var err = ELockError.OK ;
            	if ( res.Item1 != ERR.OK )
					err = res.Item1.St() ;
				else
				{
                    Stg.Save(StoreName + "_1", res.Item2.ToB());
					LoadDetails ( res.Item2 ) ;
					if ( Flags.HasFlag(EFlags.Floating) == false )
						err |= ELockError.IncorrectLicenseType ;
				}
				if ( err != ELockError.OK )
					Status = err ;
				return Status ;
			}

			public override bool Check ( int product, int feature,out ulong caps )
			{
				caps = 0U ;
				var res = Do(OP.CheckFeature,product,feature) ;
				if ( res == null )
					return false ;
				// caps is parsed from the first reply line for both OK and False, but only OK
				// counts as a grant.
				if ( res.Item1 == ERR.OK || res.Item1 == ERR.False )
				{
					var lines = res.Item2.ToLines();
					ulong.TryParse ( lines[0],out caps ) ;
				}
				return ( res.Item1 == ERR.OK );
			}

			public override bool Take ( int product, int feature )
			{
				var res = Do(OP.TakeFeature,product,feature) ;
				if ( res == null || res.Item1 != ERR.OK )
					return false ;
				return true ;
			}
			
			public override bool Release ( int product, int feature )
			{
				var res = Do(OP.ReleaseFeature,product,feature) ;
				if ( res == null || res.Item1 != ERR.OK )
					return false ;
				return true ;
			}
			
			public override string GetData(string schema="",string args="")
			{
				var res = Do(OP.GetData,schema,args) ;
				if ( res == null || res.Item1 != ERR.OK )
					return "" ;
				return res.Item2 ;
			}
			/// <summary>
			/// Any communication failure also sets Status to ConnectionError.
			/// </summary>
			Tuple<ERR,string> Do ( OP op,params object[] msgs )
			{
				var tup = Do ( op,false,msgs ) ;
				if ( tup.IsErr(ERR.Communication) )
					Status = ELockError.ConnectionError ;
				return tup ;
			}
			/// <summary>
			/// The request holds a version line, the token line (which may be empty), user and OS
			/// lines for BeginSession, and one line per argument. The token comes from the cached
			/// BeginSession reply for explicit sessions; otherwise a session is started first,
			/// except for BeginSession and QuerySession calls.
			/// </summary>
			Tuple<ERR,string> Do ( OP op,bool iRecursing,object[] msgs )
			{
				Locking.Net.IPC.SetLocalUrl(mUrl);
				var sb = new StringBuilder() ;
				sb.AppendLine ( Client.ReqVersion(1) 	) ;

				if ( Token == null )
				{
					if ( mSessionType == ELockSession.Explicit )
					{
						var cached = Stg.Load(StoreName).ToS().ToLines() ;
						if ( cached.Length > 2 )
							Token = cached[2] ;
					}
					if ( this.Token.IsBlank() && op != OP.BeginSession && op != OP.QuerySession )
						Do ( OP.BeginSession,false ) ;
				}
				sb.AppendLine(Token) ;
				if ( op == OP.BeginSession )
				{
					var uname = Environment.UserName ;
					if ( string.IsNullOrEmpty ( Environment.UserDomainName ) == false )
						uname += "@" + Environment.UserDomainName ;
					if ( string.IsNullOrEmpty ( Environment.MachineName ) == false && string.Equals(Environment.UserDomainName,Environment.MachineName) == false )
					    uname = Environment.MachineName + "\\" + uname ;
					sb.AppendLine ( uname ) ;
					sb.AppendLine ( Environment.OSVersion.ToString() );
				}
				foreach ( var m in msgs )
					sb.AppendLine ( m?.ToString() ?? "" ) ;
				var res = Client.Perform ( op,sb.ToString().ToB()  ) ;
				var res2 = Tuple.Create ( res.Item1,res.Item2.ToS() ) ;

                // A communication failure returns at once and leaves the token untouched.
                if (res.IsErr(ERR.Communication))
					return res2 ;
                else if ( op == OP.BeginSession )
				{
					// The token is taken from the third line of a successful reply. Explicit
					// sessions save the whole reply so later instances can reuse it.
					Token = null ;
					if ( res.IsOK() )
					{
						if ( mSessionType == ELockSession.Explicit )
							Stg.Save ( StoreName,res.Item2 ) ;
    					var lines = res.Item2.ToS().ToLines() ;
						if ( lines.Length > 2 )
							Token = lines[2] ;
					}
				}
                else if ( op == OP.EndSession )
				{
					Token = null ;
					if ( res.IsOK() && mSessionType == ELockSession.Explicit )
						Stg.Save ( StoreName,null ) ;
				}
                else if (iRecursing == false && op != OP.QuerySession )
				{
					if ( res.IsErr(ERR.InvalidSession) || res.IsErr ( ERR.SessionExpired ) )
					{
						if ( Do(OP.BeginSession,false).IsOK() )
							return Do ( op,true,msgs ) ;
					}
				}
    			return res2 ;
			}
			/// <summary>
			/// Lines are: version, product ID, product name, serial, user, email, flags, expiry as
			/// yyyyMMdd (blank for none), status, and product version when there are at least 10
			/// lines. Expiry is set to the day after the stated date. An expiry that is not 8
			/// characters sets InvalidOrDamagedData and stops parsing.
			/// </summary>
			void LoadDetails ( string strDetails ) 
			{
				var lines = strDetails.ToLines() ;
				if ( lines.IsNullOrEmpty() )
					return ;
				var index = 0 ;
                if (!int.TryParse(lines[index++], out int version))
					return ;
				ProductID = int.Parse ( lines[index++] ) ;
				ProductName = lines[index++] ;
				Serial = lines[index++] ;
                User = lines[index++] ;
                Email = lines[index++] ;
                int.TryParse ( lines[index++],out var fl ) ;
				Flags = (EFlags)fl  ;
				var s = lines[index++] ;
				if ( string.IsNullOrWhiteSpace(s) == false )
				{
					if ( s.Length != 8 )
					{
						Status = ELockError.InvalidOrDamagedData ;
						return ;
					}
					int d1 = int.Parse ( s.Substring(0,4) ) ;
					int d2 = int.Parse ( s.Substring(4,2) ) ;
					int d3 = int.Parse ( s.Substring(6,2) ) ;
					this.Expiry = new DateTime(d1,d2,d3).Add(TimeSpan.FromDays(1)) ;
				}
				if ( int.TryParse(lines[index++],out var x) )
					Status = (ELockError)x ;
				if ( lines.Length >= 10 )
				{
				    if ( int.TryParse(lines[index++],out x) )
					    ProductVersion = x ;
				}
			}

			/// <summary>
			/// Any failure reading or parsing the cache is ignored, and the properties keep their
			/// defaults.
			/// </summary>
			void LoadFromCache()
			{
                try
                {
                    var bdata = Stg.Load(this.StoreName + "_1");
                    string data = null;
                    if (bdata.IsNullOrEmpty() == false)
                    {
   						if ( string.IsNullOrEmpty(data = bdata.ToS()) == false )
							LoadDetails(data) ;
                    }
                }
                catch
                {
                }
			}

		}
		
		#endregion

	}
}
