using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;

using Locking.API;
namespace Dradetor.Net;

/// <summary>
/// Every client that connects gets a Session, comprising
/// * a SessionID
/// * a UserID, if logged in
/// * a IPXCallback
/// * a timeout object
/// * a License
/// 
/// When a session deletes the last license from its set (times taken - times released) == 0, it ends the session.
/// </summary>
internal class Session : LockServer.Session
{
   /// <summary>
   /// If not 0, the UserID for this session
   /// </summary>
   public Id UserID;

   /// <summary>
   /// Identifies the client in logs
   /// </summary>
   public EApp App;

   private ERes mStatus;

   /// <summary>
   /// A non-zero status from the lock server overrides the locally stored status, so a lock server
   /// failure makes every session not OK.
   /// </summary>
   public ERes Status
   {
      get
      {
         var status = (ERes)(LockServer.Lock?.Status).GetValueOrDefault();
         return status == 0 ? mStatus : status;
      }
      set => mStatus = value;
   }

   /// <summary>
   /// Only the session that owns the lock registration releases it; the others return 0 and leave
   /// it held.
   /// </summary>
   public override ELockError Release()
   {
      return Owned ? base.Release() : 0;
   }

   /// <summary>
   /// callback connection for client, if any ...
   /// </summary>
   public IPXCallback Callback;

   /// <summary>
   /// Fennoza specific features
   /// </summary>
   public EFeature Features;

   public bool Owned;

   public bool OK => Status == ERes.OK;

   /// <summary>
   /// Set when the object is created, not when the license is taken.
   /// </summary>
   public DateTime StartTime = DateTime.Now;

}
