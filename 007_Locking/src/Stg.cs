using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Security;
using System.Security.Policy;
using System.Windows.Threading;
using System.Linq;
using System.IO.IsolatedStorage;
using Locking.API;
using static Locking.Stg;

namespace Locking
{
   #region Local Storage

   /// <summary>
   /// Local (to machine/user) data storage.
   /// </summary>
   internal static class Stg
   {
      /// <summary>
      /// Index into sRegistry and _sRegSync, so User is slot 0 and Machine slot 1; a new member
      /// would need larger arrays.
      /// </summary>
      internal enum EScope { User, Machine };

      const string LastSerialState = "LastSerialState";

      // Thresholds:
      const int HALF_DAY = (60 * 60 * 6);
      const string LastLeaseCheckTS = "LastLeaseCheckTS";
      internal static int sLastLeaseCheck = 0;

      const int LEASE = 1;

      /// <summary>
      /// One cached registry per scope, paired with the store file's last-write ticks at load time.
      /// The slot holds whichever file was read last in that scope, so reading another name reloads
      /// it.
      /// </summary>
      static readonly Tuple<long, Dictionary<string, object>>[] sRegistry = new Tuple<long, Dictionary<string, object>>[2];
      static readonly object[] _sRegSync = new object[] { new object(), new object() };

      /// <summary>
      /// Reads from the shared per-user registry file; the hashed per-serial files live in machine
      /// scope.
      /// </summary>
      public static T Get<T>( string key, T def )
      {
         return Get(key, def, EScope.User, "1D61439F0EA161");
      }

      public static byte[] Load( string location)
      {
         using (var db = GetStore(EScope.User)){
            return Load(location, db);
         }
      }

      /// <summary>
      /// @attention Syncronous locks keep other threads from opening 
      /// db (just like any file), so don't store things that are being changed
      /// a lot. What can happen is that while one thred waits for a 
      /// localdb file to be unlocked, another thread enters and locks the 
      /// file rather than the first thread. If a lot of this goes on,
      /// the first thread might never be able to get back in to the 
      /// data base, and will timeout.
      /// 
      /// Also, The availability of the local file db is quite dependent 
      /// on the thread policy, so its prudent always to use an online db of some sort
      /// </summary>
      /// <param name="location"></param>
      /// <param name="data"></param>
      public static bool Save( string location, byte[] data)
      {
         using (var db = GetStore(EScope.User)){
            return Save(location, data, db);
         }
      }

      public static void Set( string key, object val )
      {
         Set(key, val, EScope.User, "1D61439F0EA161");
      }

      internal static ELockError GetLastError( string serial)
      {
         // All per-serial state shares one machine-scope file whose name is derived from the
         // serial and the LEASE stream.
         var fname = SerialToFilename(serial, LEASE);
         return Get(LastSerialState, ELockError.OK, EScope.Machine, fname);
      }

      internal static void SetLastError(string serial, ELockError s)
      {
         var fname = SerialToFilename(serial, LEASE);
         Set(LastSerialState, s, EScope.Machine, fname);
      }

      //check the bar increment (NTP accuracy) returns false if we have less than 6 hours since last check,
      internal static bool IsLeaseCheckIntervalOK(string serial, out int tsLast)
      {
         var fname = SerialToFilename(serial, LEASE);
         int tsNow = LUtil.DT2TS(DateTime.Now);
         // The in-memory timestamp wins once set, which saves a storage read on every call in this
         // process.
         tsLast = (sLastLeaseCheck > 0) ? sLastLeaseCheck
            : Get(LastLeaseCheckTS, sLastLeaseCheck, EScope.Machine, fname);

         // A stored time later than now means the clock went backwards. The stored value is reset
         // to now and the check is allowed, so a rolled-back clock cannot block checks for good.
         if (tsNow < tsLast)
         {
            tsLast = 0;
            sLastLeaseCheck = tsNow;
            UpdateLastLeaseCheck(serial);
            return true;
         }
         return (tsNow - tsLast > HALF_DAY);
      }

      internal static void UpdateLastLeaseCheck(string serial)
      {
         var tsNow = LUtil.DT2TS(DateTime.Now);
         var fname = SerialToFilename(serial, LEASE);
         // Updates the static and the stored value together so the fast path above sees the new
         // time.
         Set(LastLeaseCheckTS, sLastLeaseCheck = tsNow, EScope.Machine, fname);
      }

      public static void ResetLeaseRegistry(string serialno)
      {
         var name = SerialToFilename(serialno, LEASE);
         var scope = EScope.Machine;

         using (var db = GetStore(scope))
         {
            // Deleting can fail if another process holds the file open; the fallback then
            // overwrites it with an empty registry instead.
            try
            {
               if (db.FileExists(name))
               {
                  db.DeleteFile(name);
               }
            }
            catch
            {
               var reg = GetRegistry(scope, name);
               reg.Clear();

               for (int i = 0; i < 10; i++)
               {
                  try
                  {
                     Save(name, DataLib.Serialize(reg, false), db);
                     // Recording the new write time keeps GetRegistry from reloading the file it
                     // just wrote.
                     sRegistry[(int)scope] = Tuple.Create(db.GetLastWriteTime(name).Ticks, reg);
                     break;
                  }
                  catch { }
               }
            }
         }
      }

      /// <summary>
      /// The stored lease is replaced only by a later expiry, or always when onlyset is true.
      /// Otherwise both ref arguments come back holding the stored lease and expiry.
      /// </summary>
      public static void UpdateLease(string serial, ref string lease, ref int expiry, bool onlyset = false)
      {
         var expiryKey = "LeaseExpiryKey";
         var leaseKey = "Lease";
         var fname = SerialToFilename(serial, LEASE);
         // Defaulting to the caller's expiry means a first call finds stored equal to expiry and
         // falls through to reading the (absent) lease back.
         int stored = Get(expiryKey, expiry, EScope.Machine, fname);

         if (onlyset || expiry > stored)
         {
            stored = expiry;
            Set(leaseKey, lease, EScope.Machine, fname);
            Set(expiryKey, stored, EScope.Machine, fname);
            return;
         }

         expiry = stored;
         lease = Get(leaseKey, lease, EScope.Machine, fname);
      }

      private static T Get<T>( string key, T def, EScope scope, string regname)
      {
         object val;
         if (GetRegistry(scope, regname).TryGetValue(key, out val))
         {
            // DataLib.Cast converts the stored object toward the type of def, so enums and ints
            // survive serialization.
            return DataLib.Cast(val, def);
         }
         else
            return def;
      }

      private static void Set( string key, object val, EScope scope, string regname)
      {
         //Only one thread at the same time writing on each registry
         lock (_sRegSync[(int)scope])
         {
            if (regname == null)
               regname = "1D61439F0EA161";

            Dictionary<string, object> reg = GetRegistry(scope, regname);

            // The change is made in memory first, so it is visible to readers in this process even
            // if all ten disk writes fail.
            reg[key] = val;//Sets the value of the registry in memory

            using (var db = GetStore(scope))
            {
               for (int i = 0; i < 10; i++)
               {
                  try
                  {
                     //Save on disk
                     Save(regname, DataLib.Serialize(reg, false), db);
                     sRegistry[(int)scope] = Tuple.Create(db.GetLastWriteTime(regname).Ticks, reg);
                     break;
                  }
                  catch
                  {
                     System.Threading.Thread.Sleep(10);
                  }
               }
            }
         }
      }

      private static string SerialToFilename( string serial, int stream )
      {
         var h = DataLib.GetLongHash( $"{serial}.{stream}");
         // Math.Abs(long.MinValue) throws OverflowException, so a hash of exactly that value would
         // fail here.
         return (Math.Abs(h)).ToString();
      }

      private static Dictionary<string, object> GetRegistry(EScope scope, string name)
      {
         var scopeIdx = (int)scope;

         //only one thread at the same time for each scope
         lock (_sRegSync[scopeIdx])
         {
            using (var db = GetStore(scope))
            {

               long ticks;
               ticks = db.GetLastWriteTime(name).Ticks;

               if (sRegistry[scopeIdx] != null)
               {
                  //If it didn't change or we can't get the change time (maybe the file is empty no content or creating..), return the actual registry
                  if (sRegistry[scopeIdx].Item1 == ticks || ticks == 0)
                  {
                     return sRegistry[scopeIdx].Item2;
                  }
               }

               //Try 10 times open and read the file with the registries from the file system
               for (int i = 0; i < 10; i++)
               {
                  try
                  {
                     // A missing file gives null, which leaves the previous cache in place; only a
                     // null slot gets a fresh registry below.
                     byte[] data = Load(name, db);
                     if (data != null)
                        sRegistry[scopeIdx] = Tuple.Create(ticks, DataLib.Deserialize(data, false) as Dictionary<string, object>);


                     break;
                  }
                  catch
                  {
                     System.Threading.Thread.Sleep(10);
                  }
               }

               //New empty registries 
               if (sRegistry[scopeIdx] == null)
               {
                  // A brand-new registry starts with just Version = 1.
                  sRegistry[scopeIdx] = Tuple.Create(ticks, new Dictionary<string, object>()
                  {
                    { "Version", 1 },
                  });
               }

               return sRegistry[scopeIdx].Item2;
            }
         }
      }

      /// <summary>
      /// If the filename doesn't exist we create a file with this name and storage the compiled registry data information using a system file protection
      /// 
      /// If the filename do exist we open it and store the compiled registry data when desired with a system protection  
      /// 
      /// </summary>
      /// <param name="location"></param>
      /// <param name="data"></param>
      /// <param name="db"></param>
      private static bool Save( string location, byte[] data, IsolatedStorageFile db)
      {
         for (int i = 0; i < 10; i++) // Try 10 times try to save the data into the registry
         {
            try
            {
               // Passing null data deletes an existing file. With no file present it goes on to
               // the write, which throws on null and is caught as a failed try.
               if (data == null && db.FileExists(location))
               { // If we need to Delete the locked registry file we deleted it
                  db.DeleteFile(location);
                  return true;
               }

               // FileMode.Create truncates the file, so a partial write can leave a shorter or
               // empty file behind.
               var fs = db.OpenFile(location, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
               if (fs == null)
                  return false;

               using (fs)
               { //If we open or create the registry file, we save it protected for this machine
                  // Encrypted with the machine key, so any account on the machine can decrypt it,
                  // but copying the file to another machine makes it unreadable.
                  var protectedData = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                  fs.Write(protectedData, 0, protectedData.Length);
               }
               return true;
            }
            catch {
               System.Threading.Thread.Sleep(10);
            }
         }

         return false;
      }

      /// <summary>
      /// If the filename do exist we retrieve the protected registry content and unprotect it.
      /// 
      /// </summary>
      /// <param name="location"></param>
      /// <param name="db"></param>
      private static byte[] Load(string location, IsolatedStorageFile db)
      {
         if (!db.FileExists(location))
            return null;

         for (int i = 0; i < 10; ++i)
         {
            try
            {
               var fs = db.OpenFile(location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

               if (fs == null)
                  return null;

               using (fs)
               {
                  using (var ms = new MemoryStream())
                  {
                     fs.CopyTo(ms);
                     // An empty file, for example one truncated by a concurrent writer, is
                     // returned as null rather than passed to Unprotect.
                     if (ms.Length > 0)
                     {
                        var ret = ms.ToArray();
                        if (!DataLib.IsNullOrEmpty(ret))
                           return ProtectedData.Unprotect(ret, null, DataProtectionScope.LocalMachine);
                     }
                  }
               }
            }
            catch {
               System.Threading.Thread.Sleep(10);
               continue;
            }

            // Success and empty content both leave the retry loop; only exceptions retry, and each
            // retry waits 10 ms.
            break;
         }
         return null;
      }

      static IsolatedStorageFile GetStore(EScope scope)
      {
         // Isolated storage is keyed on the assembly's evidence, so a different assembly identity
         // opens a different store.
         Evidence ev = System.Reflection.Assembly.GetExecutingAssembly().Evidence;
         var sc = (scope == EScope.User) ? IsolatedStorageScope.User | IsolatedStorageScope.Assembly : IsolatedStorageScope.Machine | IsolatedStorageScope.Assembly;
         return IsolatedStorageFile.GetStore(sc, null, null, ev, null);
      }

   }

   #endregion
}
