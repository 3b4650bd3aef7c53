using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using Locking.API;
using Dradetor.Internal;

namespace Dradetor.Net
{
	#region IPC
	public class IPCWire : IEquatable<IPCWire>
	{
		public IPCWire(string target= "localhost", int port= 0, Protocol type = Protocol.Tcp, Type? callback = null, string service = "PXService")
		{
			Target = target;
			Port = port;
			Type = type;
			Callback= callback;
			Service = service;
		}
		public string Target { get; private set; }
		public int Port { get; private set; }
		public Protocol Type { get; private set; }
		public Type? Callback { get; internal set; }
		public string Service { get; private set; }
		public override bool Equals(object? obj) => Equals(obj as IPCWire);
		public bool Equals(IPCWire? other)
		{
			if (other == null) return false;
			return Target.EqualsIC(other.Target) && Port == other.Port && Type == other.Type && Service == other.Service;
		}
		public override int GetHashCode() => ToString().GetHashCode();
		public override string ToString() => $"{ Target}:{ Port}";
	}

	public class Client: DuplexClientBase<IPXChannel>
	{
		internal Client(InstanceContext ctx, Binding binding, EndpointAddress addr) : base(ctx, binding, addr)
			=> ConnectedOn = IPC.Current.Type;
		internal IPXChannel GetChannel() => Channel;
		const int PingDelay = 30000;
		static bool IsConnResetClosed = false;
		static Client? sProxy = null;
		Protocol ConnectedOn;

		#region Proxy server management
		static Client() => IPC.ResetConnection();
		static readonly object _sync = new object();
		public static IPXChannel? Proxy
		{
			get
			{
				bool restored = false;
				IPXChannel? channel;
				lock (_sync)
				{
					if (sProxy != null && sProxy.State == CommunicationState.Opened)
						return sProxy.Channel;
					ResetIfFaulted();
					if (sProxy == null)
					{
						// EndpointAddress is the IPC server to connect to
						// The callback instance is null, and remains like that
						var addr = IPC.ToEndPoint(IPC.GetAddress());
						var bnd = IPC.GetBinding();
						sProxy = new Client(new InstanceContext(IPC.GetCallback()), bnd, addr);
						try
						{
							// sProxy.State is still "Created" until you access a channel, so it must be opened explicitly
							var ts = sProxy.Channel.Do(EDo.GetTimestamp).Item2.ToN();
							var now = BA.TSNow;
							// Match the timstamps in integral seconds so that EntryID doesn't get messed up
							if (ts > 0 && Math.Abs(ts - now) > 1)
								BA.SetCorrection(ts - now);
						}
						catch { sProxy = null; throw; }
						if (IsConnResetClosed)
						{
							IsConnResetClosed = false;
							if (sProxy != null)
								restored = true;
						}
						Act.Cancel(Ping);
						Act.Delay(Ping, PingDelay, int.MaxValue, false);
					}
					channel = sProxy?.Channel;
				}
				if (restored)
					Hook.ConnectionRestored?.Invoke();
				return channel;
			}
		}
		internal static void DoShutdown()
		{
			lock (_sync)
			{
				if (sProxy != null && sProxy.State == CommunicationState.Opened)
				{
					try { sProxy.Close(); }
					catch { }
					finally { sProxy = null; }
				}
			}
		}
		public static void ResetIfFaulted()
		{
			lock (_sync)
			{
				if (sProxy == null) return;
				if (sProxy.State == CommunicationState.Faulted)
				{
					sProxy = null;
					IsConnResetClosed = true;
				}
				else
				{
					try { sProxy.Channel.IsRunning(); return; }
					catch { }
					try { sProxy.Close(); }
					catch { }
					sProxy = null;
					IsConnResetClosed = true;
				}
			}
		}

		static void Ping()
		{
			try
			{
				var t = Proxy;
				var r = t.Ping();
				if (r == ERes.OK) return; // if server is still there
				if (r == ERes.SessionError || r == ERes.SerialExpired)
				{
					BA.Out(EOut.Error, ((Enum)r).XL());
					Act.Delay(ExitApp, 3000, int.MaxValue, true); // wait till the message is logged to disk, or whatever
				}
			}
			// Couldn't reach proxy server
			catch (LicenseException) { throw; }
			catch { }
			finally { Act.Delay(Ping, PingDelay, int.MaxValue, false); }

			void ExitApp() => Environment.Exit(-1);
		}
		#endregion
	}

	#endregion
	#region Callbacks
	[AttributeUsage(AttributeTargets.All)]
	public class DBEventAttribute : Attribute
	{
		public EventID Event { get; set; }
		public EventOp Op { get; set; }
		public P ItemType { get; set; }
		public Id Item { get; set; }
	}
	public static class DBEvents
	{
		public static void Init() { } // run the default static constructors
		public static event System.Action<EventData[]>? DBChanged;
		static readonly HashSet<EventFilter> sEvents = new HashSet<EventFilter>();
		static DBEvents() => IPC.RegisterCallback(typeof(PXCallback));
		public static void Watch(EventID ev)
		{
			try
			{
				Act.Try(() =>
				{
					WatchEvent(new EventFilter { Event = ev });
				});
			}
			catch { }
		}
		public static void Watch(P what)
		{
			try
			{
				Act.Try(() =>
				{
					WatchEvent(new EventFilter { Event = EventID.TableChanged, ItemType = what });
				});
			}
			catch { }
		}
		public static void Watch(P what, Id id)
		{
			try
			{
				Act.Try(() =>
				{
					WatchEvent(new EventFilter { Event = EventID.TableChanged, ItemType = what, Op = EventOp.ObjChanged, Item = id });
				});
			}
			catch { }
		}
		static void ResetEventsWatch()
		{
			Unwatch();
			lock (sEvents)
			{
				var svr = IPC.GetServer();
				if (svr == null)
					return;
				sEvents.ForEach(ev => { svr.WatchEvent(ev); });
			}
		}
		static void WatchEvent(EventFilter ev)
		{
			lock (sEvents)
				sEvents.Add(ev);
			IPC.GetServer()?.WatchEvent(ev);
		}
		static readonly EventData[] NoData = new EventData[0];
		[CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
		internal class PXCallback : IPXCallback
		{
			public PXCallback() { }
			// For PX changes, fire the appropriate event using attribute cache
			public void OnEvent(EventData[] infos)
			{
				void FireEvents(object? data)
				{
					var x = (EventData[]?)data ?? NoData;
					try { DBChanged?.Invoke(x); }
					catch (Exception ex)
					{
						var len = data != null ? x.Length : 0;
						throw new PXDebugError($"Error dispatching events." +
							$"\nEvents length: {len}, Calling thread: {Thread.CurrentThread.ManagedThreadId}", ex);
					}
				}

				if (DBChanged != null)
					Act.Delay(FireEvents, infos, 0, int.MaxValue, true); // Call events from the thread pool to release the wait
			}
			static PXCallback()
			{
				Hook.ConnectionRestored += ResetEventsWatch;
			}
		}

		static void Unwatch()
		{
			void Do()
			{
				var svr = IPC.GetServer();
				if (svr == null)
					return;
				lock (sEvents)
					sEvents.ForEach(ev => { try { svr.UnwatchEvent(ev); } catch { } }); // Swallow errors
			}
			try
			{
				Act.Try(Do);
			}
			catch { }
		}
	}
	#endregion

	/// <summary>
	/// There are two sites during the setup and startup of IPC, a client>Server
	/// The client can call all the functions defined in IPCChannel interface. The server implements that interface.
	/// The second part is the callback, the served calls functions defined in the IPCCallback interface, the client implements that.
	/// </summary>
	public static class IPC
	{
		#region Server startup / shutdown
		static object sStartupLock = new object();
		static ServiceHost? sHost = null;
		static readonly object _sync = new object();
		static readonly string Service = "PXService";
		public static readonly IPCWire DefaultWire = new IPCWire("localhost", 7371, Protocol.Tcp, typeof(DBEvents.PXCallback), Service);
		static IPCWire sCurrent = DefaultWire;

		internal static EndpointAddress ToEndPoint(this System.Uri uri) =>
			new EndpointAddress(uri, EndpointIdentity.CreateDnsIdentity("quadevan"));
		public static bool CheckConnection(string host)
		{
			try
			{
				var wire = new IPCWire(host, DefaultWire.Port, DefaultWire.Type, DefaultWire.Callback, DefaultWire.Service);
				var p1 = new Client(new InstanceContext(GetCallback()), GetBinding(), GetAddress(wire).ToEndPoint());
				try
				{
					// For something to be connected, IPC proxy must be open
					if (p1.GetChannel().IsRunning())
						return true;
				}
				finally
				{
					if (p1.State == CommunicationState.Opened)
						p1.Close();
				}
			}
			catch { }
			return false;
		}

		public static IPXChannel? GetServer()
		{
			// 1. Managed protects against exceptions - which are nasty when debugged in the debugger
			// 2. The default Close implementation on core ICommunicationObject performs the same function, and protects against faulted state by aborting the proxy. Its already handled
			// 3. With instancing mode InstanceContextMode.Single, there is no way the proxy in this client is faulted.
			//    if a managed session fails, the bad thread ends, client releases a message, server creates new thread/session
			//    if unmanaged session fails, client must deal with two scenarios:
			//      client represents a service app, then exit unassisted
			//      client represents a desktop app, after alert, error out with Message
			lock (sStartupLock)
			{
				if (Server.ExitCode < 0)
					return null;
				IPXChannel? svr = null;
				for (int i = 0; i < 3; i++)
				{
					bool wait = false;
					try
					{
						if ((svr = Client.Proxy) != null)
							return svr;
					}
					catch (Exception) // on exception
					{
						Client.ResetIfFaulted();
						wait = BA.IsServerSystem(Current.Target) && BA.Ini.SetSection("Service").GetN("AutoStart") > 0;
						if (!wait)
							return null;
						svr = null;
						if (Server.ExitCode < 0)
							return null;
						Server.Start(); // Start service once
					}
					if (!wait)
						break;
					Thread.Sleep(50 + i * 20); // Wait some time before next check, retry max 3 times before quitting
				}
				return svr;
			}
		}

		public static void RegisterCallback(Type type)
		{
			Current.Callback = type;
		}

		public static IPCWire Current
		{
			get { lock (_sync) return sCurrent; }
			internal set { lock (_sync) sCurrent = value; }
		}
		public static IPXCallback GetSinkCB() => OperationContext.Current.GetCallbackChannel<IPXCallback>();
		internal static bool InServiceMode {
			get { return !Environment.UserInteractive; }
		}
		public static bool StartServer()
		{
			string svcname = "Dradetor.Net.IPXService";
			if (!BA.DeveloperMC)
			{
				var mf = new LockFile(BA.IniPath.ChangePathExtn("lock"));
				if (!LockServer.Start(mf))
					return false;
			}
			try
			{
				sHost = new ServiceHost(typeof(PServer));
				var port = BA.Ini.SetSection("Service").GetN("Port", DefaultWire.Port);
				sHost.AddServiceEndpoint(svcname, GetBinding(sHost), new System.Uri($"net.tcp://localhost:{port}/Lanmetec/PXService"));
				sHost.Open();
				Console.WriteLine("Done.");
				if (!InServiceMode)
					Console.Title = "Fennoza Server";
				return true;
			}
			catch (AddressAccessDeniedException)
			{
				Console.Write("\nAccess denied");
			}
			return false;
		}

		public static void StopServer()
		{
			if (sHost == null) return;
			if (!BA.DeveloperMC)
				LockServer.Stop();
			sHost.Close();
			sHost = null;
			Console.WriteLine(InServiceMode ? "Service stopped" : "OK");
		}
		#endregion
		#region Transport bindings for both sides
		public static Uri GetAddress(IPCWire? wire = null)
		{
			if (wire == null)
				wire = Current;
			var isPipe = wire.Type == Protocol.Pipe;
			var scheme = isPipe ? "net.pipe" : "net.tcp";
			// MS Documentation: "TCP or Named Pipes each allocate a port in the range 0 and 65535, however, ports 0 to 1024 are reserved. A port of -1 indicates that the default port should be used. Setting Port to 0 is not recommended and should only be used in scenarios specifically tested for that configuration."
			int port = wire.Port;
			if (isPipe)
				port = -1;
			string host = wire.Target;
			if (string.IsNullOrEmpty(host))
				host = "localhost";
			else if (host.Contains(':')) // ipv6 format
				host = $"[{host}]";
			return new Uri($"{scheme}://{host}{(port > 0 ? ":" + port : "")}/Lanmetec/" + wire.Service);
		}

		public static Binding GetBinding() => GetBinding(null);

		public static object? GetCallback(IPCWire? wire = null)
		{
			if (wire == null)
				wire = Current;
			if (wire == null) return null;
			if (wire.Callback != null)
				try { return Activator.CreateInstance(wire.Callback); }
				catch
				{
					// Type resolution from an external process is not possible, type resolution within the assembly we call IPC is possible
				}
			return null;
		}
		public static Binding GetBinding(this ServiceHost? host)
		{
			var bc = GetTcpBinding();
			// We can expect complex messages with logs etc, which may take time to build
			// These operations don't take place on main thread, but the timeouts are for the entire operation
			bc.SendTimeout = bc.ReceiveTimeout = TimeSpan.FromHours(24);
			// Allows client and service to leave the service/client running forever
			bc.OpenTimeout= bc.CloseTimeout = TimeSpan.MaxValue;
			if (host != null)
			{
				var sb = host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
				if (sb == null)
				{
					sb = new ServiceThrottlingBehavior();
					host.Description.Behaviors.Add(sb);
				}
				sb.MaxConcurrentCalls = 200;
				sb.MaxConcurrentSessions = 100;
			}
			return bc;
		}

		internal static Binding GetTcpBinding()
		{
			var binding = new NetTcpBinding
			{
				Security = { Mode = SecurityMode.Transport },
				MaxBufferSize = int.MaxValue,
				MaxBufferPoolSize = int.MaxValue,
				MaxReceivedMessageSize = int.MaxValue,
				MaxConnections = 100,
				ReaderQuotas =
				{
					MaxArrayLength = int.MaxValue,
					MaxBytesPerRead = int.MaxValue,
					MaxDepth = 64,
					MaxNameTableCharCount = 16*1024,
					MaxStringContentLength = int.MaxValue,
				},
			};
			binding.ReliableSession?.Enabled = false; // Cause short-lived connections per IPC call and session is useless
			return binding;
		}

		public static void ResetConnection()
		{
			var ini = BA.Ini.SetSection("Service");
			var host = ini.GetS("Host");
			if (!host.IsBlank())
			{
				var port = BA.Ini.GetN("Port");
				if (port == 0)
					port = DefaultWire.Port;
				var wire = new IPCWire(host, port, Protocol.Tcp, DefaultWire.Callback, "PXService");

				if (!Current.Equals(wire))
				{
					Client.DoShutdown();
					Current = wire;
				}
			}
		}
		#endregion
	}
}
