/*
 * WCF duplex client that keeps one shared proxy, guarded by _sync, to the service named by
 * IPC.Current. Proxy reuses an opened proxy or builds a new one, takes the clock correction from
 * the server timestamp and starts a recurring Ping. ResetIfFaulted drops a broken proxy and sets a
 * flag, so the next successful rebuild raises Hook.ConnectionRestored. DoShutdown closes the proxy
 * when the wire changes.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Dradetor.Internal;

namespace Dradetor.Net
{
	public class Client : DuplexClientBase <IPXChannel>
	{
		const int		PingDelay = 30000;

		static bool IsConnResetClosed = false;

		static Client sProxy = null;
		Protocol ConnectedOn;
		internal Client (InstanceContext ctx, Binding binding, EndpointAddress addr) : base ( ctx, binding, addr )
		{
			ConnectedOn = IPC.Current.Type;
		}
		internal IPXChannel GetChannel ()
		{
			return Channel;
		}

		static Client ()
		{
			// This runs before the first proxy is built, so the host configured in the Service
			// section is already applied to IPC.Current.
			IPC.ResetConnection ();
		}

		static object _sync = new object ();
		public static IPXChannel Proxy
		{
			get {
				bool restored = false;
				IPXChannel channel;
				lock (_sync) {
					if (sProxy != null && sProxy.State == CommunicationState.Opened) {
						return sProxy.Channel;
					}

					ResetIfFaulted ();

					if (sProxy == null) {
						var addr = IPC.ToEndPoint ( IPC.GetAddress () );
						var bind =IPC.GetBinding ();
						sProxy = new Client ( new InstanceContext ( IPC.GetCallback () ), bind, addr );
						try {
							// The first call on a new proxy fetches the server timestamp. Any
							// failure clears sProxy and rethrows, so the next access tries again.
							int time = sProxy.Channel.Do ( EDo.GetTimestamp, BA.NoBytes ).Item2.ToN ();
							int now  = BA.TSNow;
							// Only a difference greater than 1 sets a correction. For example, a
							// server time of 1000 and a local time of 997 give a correction of 3.
							// A non-positive server time is ignored.
							if (time > 0 && Math.Abs ( time - now ) > 1) {
								BA.SetCorrection ( time - now );
							}
						} catch {
							sProxy = null;
							throw;
						}
						if (IsConnResetClosed) {
							IsConnResetClosed = false;
							if (sProxy != null) {
								restored = true;
							}
						}
						// Cancelling first keeps a single chain of Ping calls even after repeated
						// rebuilds.
						Act.Cancel ( Ping );
						Act.Delay ( Ping, PingDelay, Int32.MaxValue );
					}
					channel = sProxy ?.Channel;
				}
				// The event is raised after leaving the lock, so handlers such as the event
				// re-registration run without holding _sync.
				if (restored) {
					Hook.ConnectionRestored ?.Invoke ();
				}
				return channel;
			}
		}

		internal static void DoShutdown () {
			lock (_sync) {
				// A proxy in any state other than Opened is left in place.
				if (sProxy != null && sProxy.State == CommunicationState.Opened) {
					try {
						sProxy.Close ();
					} catch {
					} finally {
						sProxy = null;
					}
				}
			}
		}

		public static void ResetIfFaulted () {
			lock (_sync) {
				if (sProxy == null) {
					return;
				}
				// ERROR: System.InvalidOperationException: An attempt to use an exhausted
				// single-use address for a duplex contract has been detected, possibly
				// caused by modification of the OperationContext.Current.IncomingMessageHeaders.
				// retaining a reference to this OperationContext, or related mistakes.
				// Each self-identifying callback message must use a new instance of the
				// callback proxy.
				// Fix: create new proxy after fault.
				if (sProxy.State == CommunicationState.Faulted) {
					sProxy = null;
					IsConnResetClosed = true;
					return;
				}
				try {
					// A proxy that is not faulted is probed with IsRunning. Any failure closes it
					// and marks the connection for restore.
					sProxy.Channel.IsRunning ();
				} catch {
					try {
						sProxy.Close ();
					} catch {
					}
					sProxy = null;
					IsConnResetClosed = true;
				}
			}
		}

		static void Ping () {
			void ExitApp () {
				Environment.Exit ( -1 );
			}

			try {
				var ret = Proxy.Ping ();
				if (ret == ERes.Ok) {
					return;
				} else if (ret == ERes.SessionError || ret == ERes.SerialExpired) {
					BA.Out ( EOut.Error, ret.XL () );
					// Session or serial errors are reported, and then the process exits with code
					// -1 after a delay of 3000.
					Act.Delay ( ExitApp, 3000, Int32.MaxValue, true );
				}
			} catch ( LicenseException ) {
				throw;
			} catch {
			} finally {
				// Ping always schedules itself again, so it repeats every PingDelay whatever the
				// outcome. Only LicenseException escapes.
				Act.Delay ( Ping, PingDelay, Int32.MaxValue );
			}
		}
	}
}
