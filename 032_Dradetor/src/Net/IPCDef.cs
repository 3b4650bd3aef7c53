/*
 * Defines the serialisable event records exchanged over IPC. EventFilter describes what a client
 * wants to watch, and EventData describes a change that happened. Both are expanded into EventKey
 * values with value equality, so a filter and an event match when they produce an equal key. A
 * filter yields one key per Op flag it sets. An event yields six keys that range from only the
 * event id up to id, type, item and op.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Locking.API;

namespace Dradetor.Net
{
	[DataContract]
	public class EventFilter: IEquatable<EventFilter>
	{
		[DataMember] public EventID Event;
		[DataMember] public EventOp Op;
		[DataMember] public P ItemType;
		[DataMember] object? _Item = null;

		public object? Item {
			get => _Item;
			set => _Item = value.Box();
		}
		EventKey[]? mKeys = null;
		internal EventKey[] Keys =>
			mKeys ??= EventKey.GetFor(this);
		/// <summary>
		/// The hash is cached after the first positive result. A zero or negative result is
		/// recomputed on every call.
		/// </summary>
		int _Hash = 0;
		public override int GetHashCode()
		{
			if (_Hash > 0)
				return _Hash;
			// For example, an Event of 2 with nothing else set gives 5*2 = 10. Setting an ItemType
			// of 1 XORs in 31, which gives 10 ^ 31 = 21.
			var hash = 5 * (int)Event;
			if (ItemType != 0)
				hash ^= 31 * (short)ItemType;
			if (Item != null)
				hash ^= 137 * Item.GetHashCode();
			if (Op != 0)
				hash ^= 349 * Op.GetHashCode();
			return _Hash = hash;
		}
		/// <summary>
		/// HashSet&lt;EventFilter&gt; in DBEvents uses this method through the default equality
		/// comparer.
		/// </summary>
		public bool Equals(EventFilter? other)
		{
			if (other == null) return false;
			return Event == other.Event && Op == other.Op && ItemType == other.ItemType && Equals(_Item, other._Item);
		}
	}

	class EventKey: IEquatable<EventKey>
	{
		public EventID Event;
		public EventOp Op;
		public P ItemType;
		public object? Item;

		int _Hash = 0;
		public override int GetHashCode()
		{
			if (_Hash > 0)
				return _Hash;
			var hash = 5 * (int)Event;
			if (ItemType != 0)
				hash ^= 31 * (short)ItemType;
			if (Item != null)
				hash ^= 137 * Item.GetHashCode();
			if (Op != 0)
				hash ^= 349 * Op.GetHashCode();
			return _Hash = hash;
		}
		public override bool Equals(object? obj) => Equals(obj as EventKey);
		public bool Equals(EventKey? other)
		{
			if (other == null) return false;
			return Event == other.Event && Op == other.Op && ItemType == other.ItemType && Equals(Item, other.Item);
		}
		public static EventKey[] GetFor(EventFilter filter)
		{
			var keys = new List<EventKey>();

			// Op is treated as a set of bit flags. An Op of 6 yields a key for each enum value
			// whose bits all fall inside 6: for example 2, 4 and a combined 6 if the enum defines
			// one.
			if (filter.Op != 0)
			{
				var eop = (int)filter.Op;
				foreach (EventOp op in Enum.GetValues(typeof(EventOp)))
				{
					var i = (int)op;
					if (i != 0 && i == (i & eop))
					{
						keys.Add(new EventKey { Event = filter.Event, ItemType = filter.ItemType, Item = filter.Item, Op = op });
					}
				}
			}
			else keys.Add(new EventKey { Event = filter.Event, ItemType = filter.ItemType, Item = filter.Item });

			// Distinct relies on EventKey equality, so enum members that share a value collapse
			// into one key.
			return keys.Distinct().ToArray();
		}
		/// <summary>
		/// An event produces keys at every level of detail, so it matches filters that ask only for
		/// the event, or also for the op, the type or the specific item.
		/// </summary>
		public static EventKey[] GetFor(EventData ev) =>
			new EventKey[]
			{
				new EventKey { Event = ev.Event },
				new EventKey { Event = ev.Event, Op = ev.Op },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Op = ev.Op },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Item = ev._Item },
				new EventKey { Event = ev.Event, ItemType = ev.ItemType, Item = ev._Item, Op = ev.Op },
			};
	}

	[DataContract]
	public class EventData: IEquatable<EventData>
	{
		[DataMember] public EventID Event = EventID.TableChanged;
		[DataMember] public EventOp Op = EventOp.None;
		[DataMember] internal object? _Item = null;
		[DataMember] short _Type = 0;
		[DataMember] object[]? _Args = null;

		public Id ItemID
		{
			// Null maps to Id.Nil.
			get => _Item != null ? (Id)_Item : Id.Nil;
			set => _Item = (int)value;
		}
		public object? Item
		{
			get => _Item;
			set => _Item = value;
		}
		public P ItemType
		{
			get => (P)_Type;
			set => _Type = (short)value;
		}
		public object[]? Args
		{
			get => _Args;
			set => _Args = value;
		}
		public override string ToString() => $"Event:{ Event}, Profile:{ ItemType}, Op:{ Op}, Item:{ Item}";

		/// <summary>
		/// Equality and hashing compare the ToString text, so Args plays no part in them.
		/// </summary>
		public bool Equals(EventData? other)
		{
			if (other == null) return false;
			return ToString() == other.ToString();
		}
		public override bool Equals(object? obj) => Equals(obj as EventData);
		public override int GetHashCode() => ToString().GetHashCode();

		IEnumerable<EventKey>? mKeys = null;
		internal IEnumerable<EventKey> EventKeys =>
			mKeys ??= EventKey.GetFor(this);
	}
}
