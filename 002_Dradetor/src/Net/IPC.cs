/*
 * Builds WCF connection settings for a local or remote service and hands out a client channel to
 * it. GetAddress turns a wire into a net.tcp or net.pipe URI, GetBinding supplies a
 * transport-secured TCP binding, and GetCallback creates the callback object for duplex instance
 * contexts. The current wire is shared static state guarded by _sync, and ResetConnection replaces
 * it from the "Service" ini section. GetServer asks for the client proxy under a startup lock and
 * may start the server between tries.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Dradetor.Net
{
	public static class IPC
	{
		internal static EndpointAddress ToEndPoint (this Uri uri)
		{
			// Pairs the URI with a fixed DNS identity for the service endpoint.
			return new EndpointAddress ( uri, new DnsEndpointIdentity ( "metadms" ) );
		}

		/// <summary>
		/// Returns true only when a fresh proxy to the host, using DefaultWire's other settings,
		/// reports its channel running; any exception gives false.
		/// </summary>
		public static bool	CheckConnection (string host)
		{
			try {
				var	wire		= new IPCWire ( host, DefaultWire.Port, DefaultWire.Type, DefaultWire.Callback, DefaultWire.Service );
				var uri			= GetAddress ( wire );
				var endpoint	= ToEndPoint ( uri );
				var binding		= GetBinding ();
				var callback	= GetCallback ();
				var ctx			= new InstanceContext ( callback );
				var proxy		= new Client ( ctx, binding, endpoint );

				try {
					var channel		= proxy.GetChannel ();
					if (channel.IsRunning ()) {
						return true;
					}
				} finally {
					// Closes only an opened proxy, so a faulted or never-opened one is left alone.
					if (proxy.State == CommunicationState.Opened) {
						proxy.Close ();
					}
				}
			} catch {
			}
			return false;
		}

		static object sStartupLock = new object ();

		public static IPXChannel	GetServer ()
		{
			lock (sStartupLock) {
				// A negative exit code makes every call give up at once, also between retries.
				if (Server.ExitCode < 0) {
					return null;
				}
				IPXChannel res = null;
				// At most three tries, and a new try only follows when a failure led to a server
				// start; the waits are 50, 70 and 90 ms.
				for (int trial = 0;  trial < 3;  ++trial) {
					bool fisrt = false;
					try {
						res = Client.Proxy;
						if (res != null) {
							return res;
						}
					} catch (Exception) {
						Client.ResetIfFaulted ();

						// Auto-start needs both the server-system check on the current target and
						// a positive AutoStart value.
						bool b = BA.IsServerSystem ( Current.Target )
							&&	BA.Ini.SetSection ( "Service" ).GetN ( "AutoStart" ) > 0;
						if (fisrt = b) {
							res = null;
							if (Server.ExitCode < 0) {
								return null;
							}
							Server.Start ();
						}
					}
					if (!fisrt) {
						break;
					}
					Thread.Sleep ( 50 + trial * 20 );
				}
				return res;
			}
		}

		static readonly string Service = "PXService";

		public static readonly IPCWire DefaultWire = new IPCWire (
			service:	Service,
			type:		Protocol.Tcp,
			target:		"localhost",
			port:		7371,
			callback:	typeof (Dradetor.Net.DBEvents.PXCallback)
		);
		
		static readonly object _sync = new object ();

		public static void RegisterCallback (Type type)
		{
			// Sets the type on the shared wire object itself, so while Current is DefaultWire this
			// changes DefaultWire too.
			Current.Callback = type;
		}

		static IPCWire sCurrent = DefaultWire;
		public static  IPCWire	Current { get {
				lock (_sync) {
					return sCurrent;
				}
			} internal set {
				lock (_sync) {
					sCurrent = value;
				}
		}	}
		public static IPXCallback	GetSinkCB ()
		{
			return OperationContext.Current.GetCallbackChannel <IPXCallback> ();
		}

		internal static bool InServiceMode { get { return !Environment.UserInteractive; } }

		public static Uri GetAddress (IPCWire wire = null)
		{
			if (wire == null) {
				wire = Current;
			}
			bool pipes = wire.Type == Protocol.Pipe;
			var sche = pipes ? "net.pipe" : "net.tcp";
			var port = wire.Port;
			if (pipes) {
				port = -1;
			}
			var addr = wire.Target;
			if ( String.IsNullOrEmpty ( addr ) ) {
				addr = "localhost";
			} else if (addr.Contains (':')) {
				addr = $"[{addr}]";
			}
			return new Uri ( $"{sche}://{addr}{(port > 0 ? ":" + port : "" )}/Lanmetec/{wire.Service}" );
		}

		public static Binding GetBinding ()
		{
			return GetTcpBinding ();
		}

		public static object GetCallback (IPCWire wire = null)
		{
			if (wire == null) {
				wire = Current;
			}
			// Returns null when no type is set or its constructor throws.
			if (wire != null && wire.Callback != null) {
				try {
					return Activator.CreateInstance ( wire.Callback );
				} catch {
				}
			}
			return null;
		}

		internal static Binding GetTcpBinding ()
		{
			var res = new NetTcpBinding {
				Security = { Mode = SecurityMode.Transport },
				ReliableSession = { Enabled = false }
			};
			res.MaxBufferPoolSize = res.MaxReceivedMessageSize = res.MaxBufferSize = Int32.MaxValue;
			res.ReaderQuotas.MaxArrayLength =
			res.ReaderQuotas.MaxBytesPerRead = Int32.MaxValue;
			res.ReaderQuotas.MaxDepth = 64;
			res.ReaderQuotas.MaxNameTableCharCount = 16384;
			res.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
			return res;
		}

		public static void ResetConnection ()
		{
			var host = BA.Ini.SetSection ( "Service" ).GetS ( "Host" );
			if (! host.IsBlank () ){
				// A port of 0, such as a missing entry, falls back to 7371.
				int port = BA.Ini.GetN ( "Port" );
				if (port == 0) {
					port = DefaultWire.Port;
				}
				var wire = new IPCWire (
					target: host,
					port: port,
					callback: DefaultWire.Callback,
					service: DefaultWire.Service
				);
				// Only a different wire shuts the client down and swaps Current, so repeated calls
				// with the same settings do nothing.
				if (! Current.Equals ( wire ) ) {
					Client.DoShutdown ();
					Current = wire;
				}
			}
		}
	}
}
