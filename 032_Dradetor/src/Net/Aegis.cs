using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Locking.API;

namespace Dradetor.Net;

/// <summary>
/// Handle Locking Server communication
/// </summary>
internal static class Aegis
{

   public static Product Fennoza = new(1000, EProduct.Fennoza.ToString());

   /// <summary>
   /// True if the session exists and is OK
   /// </summary>
   public static bool OK(this Session session)
   {
      return session is not null && session.OK;
   }

   /// <summary>
   /// Release and forget the session of the given service, if it is tracked
   /// </summary>
   public static bool RemoveSession(PServer service)
   {
      // sSessions is the single lock for the session table and for the user fields on tracked
      // sessions; AcquireLicense also takes it, which is fine because Monitor locks are
      // re-entrant.
      lock (sSessions)
      {
         var session = service.Session;

         // The lookup rebinds session to the tracked instance for this SessionID, so Release acts
         // on the stored object rather than the caller's copy.
         if (session is not null && sSessions.TryGetValue(service.Session.SessionID, out session))
         {
            session.Release();
            return sSessions.Remove(session.SessionID);
         }

         return false;
      }
   }

   /// <summary>
   /// Get list of features for specified Product and/or feature.
   /// </summary>
   /// <param name="product">Only return features for this product, if >0</param>
   /// <param name="feature">To find all features for this feature</param>
   /// <returns>list of features matching filters</returns>
   public static List<(int ID, string Name, EProduct Product, int Netwk, int Nech, int Code, int Order)> GetFeatures(EProduct product, int feature)
   {
      var lst = new List<(int ID, string Name, EProduct Product, int Netwk, int Nech, int Code, int Order)>();

      var L = LockServer.Lock;
      if (L is null) // Unlocked version?
      {
         return lst;
      }

      // The first two lines of the Features data are skipped, and rows with fewer than seven CSV
      // fields are dropped; a missing Features entry yields an empty list.
      List<(int ID, string Name, EProduct Product, int Netwk, int Nech, int Code, int Order)> caps = (from x
                  in L.GetData("Features", "" /* no default */).Split('\n').Skip(2)
                  select StringExtensions.SplitCSV(x)
                  into y
                  where y.Length >= 7
                  select (
                   de(y[0]), /* feature ID */
                   y[1], /* feature name */
                   (EProduct)de(y[2]), /* Fennoza|Syncopate */
                   de(y[3]), /* Network(s)|0 */
                   de(y[4]), /* NechCount|0 */
                   de(y[5]), /* Code */
                   de(y[6]) /* Order */
                   )).ToList();

      // filter
      if (product > 0 || feature >= 0)
      {
         var result = caps.AsEnumerable();

         if (product > 0)
         {
            result = result.Where(x => x.Product == product);
         }

         if (feature >= 0)
         {
            result = result.Where(x => x.ID == feature);
         }

         lst.AddRange(result);
      }
      else
      {
         lst = caps;
      }

      return lst;
   }

   /// <summary>
   /// Registers the session with the lock server and takes the product license for the client app;
   /// on failure the session is untracked and released so its slot frees up.
   /// </summary>
   private static ERes AcquireLicense(Session session)
   {
      var ea = session.App;

      // **Everything** needs to be a feature.
      session.Features = EFeature.None;

      session.Status = (ERes)LockServer.Register(session, out var inuse);

      // Only a session that registered the lock itself owns it, and Session.Release does nothing
      // for one that does not.
      session.Owned = !inuse;

      if (!session.OK)
      {
         return session.Status;
      }

      session.Status = (ERes)session.Take(Fennoza.ProductID, (int)ea);

      // A plain False from Take is turned into a specific reason: apps below PFirstNet need a
      // single-app license, the rest a network license.
      if (session.Status == ERes.False)
      {
         session.Status = (int)ea < (int)EApp.PFirstNet ? ERes.Need_Single_App : ERes.Need_Network;
      }

      if (session.OK)
      {
         if (BA.DeveloperMC)
         {
            session.Features = EFeature.ALL;
         }
         else
         {
            session.Features = (EFeature)LockServer.Lock.GetCaps(0 /* no netwk */, Fennoza.ProductID);
         }
      }
      else
      {
         lock (sSessions)
         {
            sSessions.Remove(session.SessionID);
         }

         session.Release(); // another session may be waiting ...
      }

      return session.Status;
   }

   public static Session AddSession(PServer service, EApp client, string sessionid = null)
   {
      return AddSession(NewSession(service, client, sessionid));
   }

   /// <summary>
   /// This is called (only) from within the Session manufacturing context, where this is now a tracked Session
   /// </summary>
   /// <param name="service"></param>
   public static void UpdateSessionUser(PServer service)
   {
      var ssn = AddSession(service.Session /*same SessionID, but maybe not UserID?*/);

      lock (sSessions)
      {
         ssn.UserID = service.UserID;
         ssn.User = UserName(service);
      }
   }

   /// <summary>
   /// Returns the already tracked session for a duplicate SessionID without acquiring again; a
   /// failed acquisition returns the untracked session with its Status set.
   /// </summary>
   private static Session AddSession(Session session)
   {
      lock (sSessions)
      {
         if (sSessions.TryGetValue(session.SessionID, out var another))
         {
            return another;
         }

         var res = AcquireLicense(session);

         if (res != ERes.OK)
         {
            return session;
         }

         // otherwise, we're good ..
         sSessions[session.SessionID] = session;
      }

      return session;
   }

   /// <summary>
   /// Construct a session
   /// </summary>
   /// <param name="service"></param>
   /// <param name="client"></param>
   /// <param name="sessionid"></param>
   /// <returns></returns>
   private static Session NewSession(PServer service, EApp client, string sessionid)
   {
      var context = OperationContext.Current;

      // Mono's net.tcp channel brings no remote endpoint property: the address is then left blank.
      var rmep = context.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

      // Without a given ID, the ID is built from the remote address, the client app and the WCF
      // session ID, with spaces removed, so one client connection maps to one entry.
      if (sessionid.IsBlank())
      {
         sessionid = ($"{rmep?.Address}:{client}[{context.SessionId}]").Replace(" ", "");
      }

      string ip = rmep?.Address;

      var session = new Session
      {
         UserID = service.UserID,
         User = UserName(service),
         App = client,
         ClientApp = client.ToString(),
         ClientIP = ip,
         SessionID = sessionid,
         Callback = service.Callback
      };

      return session;
   }

   private static readonly Dictionary<string, Session> sSessions = new();

   private static string UserName(PServer service)
   {
      if (service.UserID.IsNil())
      {
         return "";
      }

      QueryData qd = new QueryData { S = "SELECT Login,Roles FROM Users WHERE ID=@id"
      }.AddArg("id", service.UserID.Box());

      var res = service.QueryList(qd);

      if (res.IsBlank())
      {
         return "";
      }

      // A missing or non-numeric Roles value parses to 0, and then only the login is returned.
      long.TryParse($"{res[1]}", out var lps);
      var psn = (ERole)lps;
      var uid = $"{res[0]}";

      if (psn != 0)
      {
         return $"{uid} ({psn})";
      }
      else
      {
         return uid;
      }
   }

   /// <summary>
   /// Parses an integer and returns 0 when the text is not a number.
   /// </summary>
   internal static int de(string s) // a stupid name by design ...
   {
      _ = int.TryParse(s, out var i);
      return i;
   }
}
