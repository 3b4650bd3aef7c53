/*
 * Event subscription types for the wire. EventFilter is the serialisable watch request, EventKey
 * is its in-process matching form, and EventData is one change notification from the server. A
 * filter expands into one key per operation flag it names. An event expands into six keys, from
 * the bare event id up to id, type, item and op. The two key sets therefore line up at every level
 * of detail a filter can name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dradetor.Net
{
	[DataContract]
	public class EventFilter : IEquatable <EventFilter>
	{
		[DataMember]	public EventID  Event;
		[DataMember]	public EventOp  Op;

		[DataMember]	public P		ItemType;
		[DataMember]	private object	_Item;
		public object	Item { get { return _Item; } set { _Item = value.Box (); } }
		
		EventKey[] mKeys;
		internal EventKey[]	Keys
		{
			// The keys are built once, on first access, and then kept.
			get { return mKeys ?? (mKeys = EventKey.GetFor (this) ); }
		}

		int		_Hash;
		public override int GetHashCode ()
		{
			// Only a positive hash is cached, so zero or negative results are recomputed on every
			// call. Once a hash is cached, later field changes are not reflected in it.
			if (_Hash > 0) {
				return _Hash;
			}
			unchecked {
				// Trace: Event 2 with no type, item or op gives 10. Adding ItemType 3 gives 10 ^
				// 93 = 87.
				int w = 5 * (int) Event;
				if (ItemType != 0) {
									w ^= 31 * (short) ItemType;
				}
				if (Item != null) 	w ^= 137 * Item.GetHashCode ();
				if (Op != 0) 		w ^= 349 * Op.GetHashCode ();
				return _Hash = w;
			}
		}

		public bool Equals (EventFilter other)
		{
			if (other == null) {
				return false;
			}
			// Items are compared with object.Equals, so boxed values of the same type and value
			// match.
			return ( Event == other.Event )
				&& ( Op == other.Op )
				&& ( ItemType == other.ItemType )
				&& object.Equals ( _Item, other._Item )
			;
		}
	}

	class EventKey : IEquatable <EventKey>
	{
		public EventID  Event;
		public EventOp  Op;
		public P		ItemType;
		public object	Item;

		int		_Hash;
		public override int GetHashCode ()
		{
			if (_Hash > 0) {
				return _Hash;
			}
			unchecked {
				int w = 5 * (int) Event;
				if (ItemType != 0) {
									w ^= 31 * (short) ItemType;
				}
				if (Item != null) 	w ^= 137 * Item.GetHashCode ();
				if (Op != 0) 		w ^= 349 * Op.GetHashCode ();
				return _Hash = w;
			}
		}

		public override bool Equals (object obj)
		{
			return Equals ( obj as EventKey );
		}
		public bool Equals (EventKey other)
		{
			if (other == null) {
				return false;
			}
			return ( Event == other.Event )
				&& ( Op == other.Op )
				&& ( ItemType == other.ItemType )
				&& object.Equals ( Item, other.Item )
			;
		}

		public static EventKey[]	GetFor (EventFilter filter)
		{
			var ls = new List <EventKey> ();
			// if filter.Op is flags and more than one
			if (filter.Op != 0) {
				int flags = (int) filter.Op;
				foreach (EventOp op in Enum.GetValues (typeof (EventOp))) {
					int work = (int) op;
					// Keeps each defined nonzero EventOp whose bits all lie in the filter's Op.
					// Trace: Op 5 with defined values 1, 2 and 4 yields keys for 1 and 4. A
					// defined combined value of 5 would add a third key.
					if (work != 0 && work == (work & flags)) {
						ls.Add ( new EventKey {
							Event = filter.Event,
							ItemType = filter.ItemType,
							Item = filter.Item,		Op = op
						} );
					}
				}
			} else {
				// An Op of zero yields a single key with no op, equal in shape to the op-less keys
				// that GetFor(EventData) builds.
				ls.Add ( new EventKey {
					Event = filter.Event,
					ItemType = filter.ItemType,
					Item = filter.Item
				} );
			}
			// Distinct relies on EventKey's Equals and GetHashCode.
			return ls.Distinct ().ToArray ();
		}
		public static EventKey[]	GetFor (EventData ev)
		{
			// The six keys run from least to most specific. Unset fields keep their default
			// values, so a key with only Event set equals any other key with only Event set.
			return new[] {
				new EventKey { Event = ev.Event },

				new EventKey { Event = ev.Event, Op = ev.Op },

				new EventKey { Event = ev.Event, ItemType = ev.ItemType },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Op = ev.Op },

				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Item = ev._Item },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Item = ev._Item, Op = ev.Op },
			};
		}
	}

	[DataContract]
	public class EventData : IEquatable <EventData>
	{
		[DataMember] public EventID	  Event = EventID.TableChanged;
		[DataMember] public EventOp	  Op;
		[DataMember] internal object  _Item;
		[DataMember] short			  _Type;
		[DataMember] object[]		  _Args;

		/// <summary>
		/// ItemID stores an int in _Item and reads as Id.Nil when no item is set.
		/// </summary>
		public Id		ItemID { get { return _Item != null ? (Id) _Item : Id.Nil; } set { _Item = (int) value; } }
		public object	Item { get { return _Item; } set { _Item = value; } }

		/// <summary>
		/// The item type travels as a short in _Type.
		/// </summary>
		public P		ItemType { get { return (P) _Type; } set { _Type = (short) value; } }
		public object[] Args { get { return _Args; } set { _Args = value; } }

		public override string ToString ()
		{
			return $"Event:{Event}, Profile:{ItemType}, Op:{Op}, Item:{Item}";
		}
		public bool Equals (EventData other)
		{
			if (other == null) {
				return false;
			}
			// Equality and the hash both go through ToString, so Event, ItemType, Op and Item
			// decide them and Args do not.
			return ToString () == other.ToString ();
		}
		public override bool Equals (object obj)
		{
			return Equals ( obj as EventData );
		}
		public override int GetHashCode ()
		{
			return ToString ().GetHashCode ();
		}

		IEnumerable <EventKey> mKeys;
		internal IEnumerable <EventKey>	EventKeys
		{
			// The keys are built once per instance, on first use.
			get { return mKeys ?? (mKeys = EventKey.GetFor (this) ); }
		}
	}
}
