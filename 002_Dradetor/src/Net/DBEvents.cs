/*
 * Client side of database change notifications. Filters passed to Watch are remembered in sEvents
 * and sent to the server. When the connection is restored, they are all unwatched and sent again.
 * Incoming batches arrive on PXCallback.OnEvent and are handed to Act.Delay, which later raises
 * DBChanged with the array. Init only forces the static constructor, which registers PXCallback as
 * the callback type of the current wire.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;

namespace Dradetor.Net
{
	[AttributeUsage (AttributeTargets.All)]
	public class DBEventAttribute : Attribute
	{
		public EventID	 Event {get;set;}
		public EventOp	    Op {get;set;}
		public P	ItemType {get;set;}
		public Id		  Item {get;set;}
	}

	public static class DBEvents
	{
		public static event Action <EventData[]> DBChanged;

		static readonly HashSet <EventFilter> sEvents = new HashSet <EventFilter> ();
		static readonly EventData[] NoData = new EventData[0];

		public static void Init () {
			// No op, here to ensure static init
		}

		static DBEvents () {
			IPC.RegisterCallback ( typeof ( PXCallback ) );
		}

		[CallbackBehavior (UseSynchronizationContext=false, ConcurrencyMode=ConcurrencyMode.Multiple)]
		internal class PXCallback : IPXCallback
		{
			static PXCallback ()
			{
				// This runs when PXCallback is first used, such as when IPC.GetCallback creates
				// one for a proxy. From then on, every restored connection re-registers the stored
				// filters.
				Hook.ConnectionRestored += DBEvents.ResetEventsWatch;
			}
			public void OnEvent (EventData[] infos)
			{
				// Handlers are not run inline in the service callback, and a batch that arrives
				// with no subscriber is dropped.
				if (DBChanged != null) {
					Act.Delay ( FireEvents, infos, 0, Int32.MaxValue, true );
				}
			}
			
			void	FireEvents (object data)
			{
				var evs = (EventData[]) data ?? DBEvents.NoData;
				try {
					DBChanged ?.Invoke ( evs );
				} catch (Exception e) {
					// A null data argument means the batch was replaced by NoData, so the reported
					// length is 0.
					int n = (data == null) ?	0 : evs.Length;
					throw new PXDebugError ( $"Error dispatching events.\nEvents length: {n}, Calling thread: {Thread.CurrentThread.ManagedThreadId}", e );
				}
			}
		};
		static void		ResetEventsWatch ()
		{
			Unwatch ();
			lock (sEvents) {
				IPXChannel svr = IPC.GetServer ();
				if (svr == null) {
					return;
				}
				// sEvents stays locked while filters are re-sent, so concurrent Watch calls wait
				// until all stored filters are registered.
				sEvents.ForEach ( delegate (EventFilter ev) {
					svr.WatchEvent ( ev );
				} );
			}
		}

		public static void Watch (EventID ev)
		{
			// Act.Try and the empty catch swallow every failure, so callers never see an error.
			try {
				Act.Try ( delegate () {
					WatchEvent ( new EventFilter { Event = ev } );
				} );
			} catch {
			}
		}
		public static void Watch (P what)
		{
			try {
				Act.Try ( delegate () {
					WatchEvent ( new EventFilter { Event = EventID.TableChanged, ItemType = what } );
				} );
			} catch {
			}
		}
		public static void Watch (P what, Id id)
		{
			try {
				Act.Try ( delegate () {
					WatchEvent ( new EventFilter {
						Event = EventID.TableChanged,
						ItemType = what,
						Op = EventOp.ObjChanged,
						Item = id
					} );
				} );
			} catch {
			}
		}
		static void WatchEvent (EventFilter ev)
		{
			lock (sEvents) {
				// The filter is stored before the server is contacted, so it is re-sent after a
				// reconnect even if this call fails or no server is reachable. The HashSet uses
				// EventFilter's IEquatable, so equal filters are kept only once.
				sEvents.Add ( ev );
			}
			var svr = IPC.GetServer ();
			if (svr != null) {
				svr.WatchEvent ( ev );
			}
		}

		static void		Unwatch ()
		{
			try {
				Act.Try ( delegate () {
					IPXChannel svr = IPC.GetServer ();
					if (svr == null) {
						return;
					}
					lock (sEvents) {
						sEvents.ForEach ( delegate (EventFilter ev) {
							try {
								svr.UnwatchEvent ( ev );
							} catch {
							}
						} );
					}
				} );
			} catch {
			}
		}
	}
}
