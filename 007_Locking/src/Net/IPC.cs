/*
 * Keeps the process-wide lock endpoint and turns it into WCF addresses and bindings. Url starts as
 * CloudDefault with the bank service; SetLocalUrl switches to the local locker service and
 * ResetUrl switches back, and both then turn an Any protocol into Tcp. GetAddress and GetBinding
 * fall back to the current Url when given null, so proxies built later pick up the latest setting.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Locking.API;

namespace Locking.Net
{
   internal static class IPC
   {
      const string LockBankService = "MetaLockBank";
      const string MetaLockService = "MetaLocker";

      public static LockUrl Url
      {
         get { lock (_Sync) return sUrl; }
         private set { lock (_Sync) sUrl = value; }
      }
      // The licensing host may be set in the environment variable AegisLicensingHost (e.g. 127.0.0.1).
      public static readonly LockUrl CloudDefault = new LockUrl(Lib.Developer ? "localhost" : Environment.GetEnvironmentVariable("AegisLicensingHost") ?? "licensing.example", 7567, LockUrl.EType.Any);


      /// <summary>
      /// Until ResetUrl or SetLocalUrl runs, this still has type Any, which GetAddress and
      /// GetBinding treat like Tcp.
      /// </summary>
      private static LockUrl sUrl = CloudDefault;
      private static string Service = LockBankService;
      private static readonly object _Sync = new object();

      public static Uri GetAddress(LockUrl url = null)
      {
         if (url == null) url = IPC.Url;

         bool iHttp = url.Type == LockUrl.EType.Http;

         string schema = iHttp ? "http" : "net.tcp";
         int Port = url.Port;

         if (iHttp)
            Port += 10000;

         string target = url.Target;
         if (string.IsNullOrEmpty(target))
            target = "localhost";

         return new Uri(schema + "://" + target + ":" + Port.ToString() + "/Lanmetec/" + Service);
      }

      public static Binding GetBinding(LockUrl url = null)
      {
         if (url == null) url = IPC.Url;
         return GetBinding(null, url.Type == LockUrl.EType.Http);
      }

      /// <summary>
      /// Called with a null host on the client side; only a real ServiceHost gets its throttle
      /// changed.
      /// </summary>
      public static Binding GetBinding(this ServiceHost host, bool iHttp = false)
      {
         Binding binding = iHttp ? GetHttpBinding() : GetTcpBinding();

         // A call may run for up to a day before a send or receive timeout.
         binding.SendTimeout = binding.ReceiveTimeout =
            TimeSpan.FromHours(24);

         binding.OpenTimeout = binding.CloseTimeout =
            TimeSpan.MaxValue;

         if (host != null)
         {
            var throttle = host.Description.Behaviors.Find<System.ServiceModel.Description.ServiceThrottlingBehavior>();
            // An existing throttle behavior is reused, so calling this twice on one host does not
            // add a second one.
            if (throttle == null)
            {
               throttle = new System.ServiceModel.Description.ServiceThrottlingBehavior();
               host.Description.Behaviors.Add(throttle);
            }
            throttle.MaxConcurrentCalls = throttle.MaxConcurrentSessions = 16;
         }
         return binding;
      }

      internal static Binding GetTcpBinding()
      {
         NetTcpBinding binding = new NetTcpBinding()
         {
            Security = { Mode = SecurityMode.None },
         };
         binding.MaxReceivedMessageSize = binding.MaxBufferPoolSize = binding.MaxBufferSize = int.MaxValue;
         binding.MaxConnections = 100;
         binding.ReliableSession?.Enabled = false;
         binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
         binding.ReaderQuotas.MaxDepth = 64;
         binding.ReaderQuotas.MaxNameTableCharCount = 16384;
         binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
         return binding;
      }

      internal static Binding GetHttpBinding()
      {
         BasicHttpBinding binding = new BasicHttpBinding()
         {
            Security = { Mode = BasicHttpSecurityMode.None },
         };
         binding.MaxReceivedMessageSize = binding.MaxBufferPoolSize = binding.MaxBufferSize = int.MaxValue;
         binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
         binding.ReaderQuotas.MaxDepth = 64;
         binding.ReaderQuotas.MaxNameTableCharCount = 16384;
         binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
         return binding;
      }

      public static void ResetUrl()
      {
         // Url is only restored when the local service was active; otherwise it keeps its current
         // value.
         if (Service != LockBankService)
         {
            IPC.Service = IPC.LockBankService;
            Url = CloudDefault;
         }
         ResolveAnyProtocol();
      }

      public static void SetLocalUrl(LockUrl url)
      {
         Service = IPC.MetaLockService;
         // A port of 0 means the local default, 5776.
         Url = new LockUrl(url.Target, url.Port == 0 ? 5776 : url.Port, url.Type);
         ResolveAnyProtocol();
      }
      private static void ResolveAnyProtocol()
      {
         var url = Url;
         // Any is resolved to Tcp here, so after either call Url is never left as Any.
         if (url.Type == LockUrl.EType.Any)
         {
            Url = new LockUrl(url.Target, url.Port, LockUrl.EType.Tcp);
         }
      }
   }
}
