using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using Locking.API;

namespace Locking.Net
{
   internal class Client
   {
      private static List<string> Errors = new List<string>();

      public static readonly int Version = 2;

      public static Tuple<ERR, byte[]> Perform(OP op)
      {
         return Perform(op, new byte[0]);
      }

      public static Tuple<ERR, byte[]> Perform(OP op, byte[] data)
      {
         return Perform(Proxy.It, op, data);
      }

      internal static Tuple<ERR, byte[]> Perform(LockUrl url, OP op, byte[] data)
      {
         using (Proxy proxy = new Proxy(url))
            return Perform(proxy.GetChannel(), op, data);
      }

      private static Tuple<ERR, byte[]> Perform(ILockingChannel channel, OP op, byte[] data)
      {
         try
         {
            Tuple<int, byte[]> reply = channel.Perform((int)op, DataLib.EncodeC(data, (int)DataLib.LEVEL.Fastest));
            return Tuple.Create((ERR)reply.Item1, DataLib.DecodeC(reply.Item2));
         }
         catch (Exception ex)
         {
            RecordError(ex);
            Proxy.ResetIfFaulted();
         }
         finally { Proxy.Shutdown(); }
         return Tuple.Create(ERR.Communication, (byte[])null);
      }

      [System.Diagnostics.DebuggerStepThrough()]
      [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
      private class Proxy : ClientBase<ILockingChannel>
      {
         LockUrl.EType ConnectedOn;
         private static Proxy sIt = null;
         static readonly object _Sync = new object();
         static System.Threading.Timer sTimer;

         internal Proxy(LockUrl url)
            : base(IPC.GetBinding(url), EndPoint(IPC.GetAddress(url)))
         {
            ConnectedOn = url.Type;
         }

         private Proxy(System.ServiceModel.Channels.Binding binding, EndpointAddress addr)
            : base(binding, addr) { ConnectedOn = IPC.Url.Type; }

         public static ILockingChannel It
         {
            get
            {
               lock (_Sync)
               {
                  if ((sIt != null) && (sIt.ConnectedOn != IPC.Url.Type || sIt.Endpoint.Address.Uri != IPC.GetAddress(null)))
                  {
                     DoShutdown(null);
                     sIt = null;
                  }
                  if (sIt == null)
                  {
                     EndpointAddress addr = EndPoint(IPC.GetAddress(null));
                     sIt = new Proxy(IPC.GetBinding((LockUrl)null), addr);
                  }
                  ResetTimer();
                  return sIt.Channel;
               }
            }
         }
         internal ILockingChannel GetChannel() { return base.Channel; }

         public static void Shutdown()
         {
            lock (_Sync)
               if (sTimer == null) { sTimer = new Timer(DoShutdown); ResetTimer(); }
         }

         static void ResetTimer()
         {
            lock (_Sync)
               if (sTimer != null) sTimer.Change(1000, 1000);
         }

         static void DoShutdown(object arg)
         {
            lock (_Sync)
            {
               if (sIt != null && sIt.State == CommunicationState.Opened)
                  try { sIt.Close(); }
                  catch { }
                  finally { sIt = null; }

               if (sTimer != null) { sTimer.Dispose(); sTimer = null; }
            }
         }

         public static void ResetIfFaulted()
         {
            if (sIt != null && sIt.State == CommunicationState.Faulted)
               sIt = null;
         }

         private static EndpointAddress EndPoint(Uri uri)
         {
            return new EndpointAddress(
               uri, EndpointIdentity.CreateDnsIdentity("metadms"));
         }
      }

      private static void RecordError(Exception ex)
      {
         if (ex == null)
            return;
         StringBuilder sb = new StringBuilder();
         sb.AppendLine("Exception: " + ex.GetType()?.ToString());
         sb.AppendLine("Msg: " + ex.Message);
         if (ex.InnerException != null)
            sb.AppendLine("Inner: " + ex.InnerException.GetType()?.ToString() + ", " + ex.InnerException.Message);
         string trace = ex.StackTrace;
         if (trace.Length > 2048)
            trace = trace.Substring(0, 2048);
         sb.AppendLine("Trace: " + trace);
         sb.AppendLine();

         Errors.Add(sb.ToString());
      }

      public static string ReqVersion(int ver = 1)
      {
         return string.Format("{0}\n{1}", Version, ver);
      }


      public static async Task<Tuple<ERR, byte[]>> PerformAsync(OP op, byte[] data)
      {
         var channel = Proxy.It;
         try
         {
            var reply = await channel.PerformAsync((int)op, DataLib.EncodeC(data, (int)DataLib.LEVEL.Fastest));
            return Tuple.Create((ERR)reply.Item1, DataLib.DecodeC(reply.Item2));
         }
         catch (Exception ex)
         {
            RecordError(ex);
            Proxy.ResetIfFaulted();
         }
         finally { Proxy.Shutdown(); }
         return Tuple.Create(ERR.Communication, (byte[])null);
      }

   }
}
