/*
 * Endpoint description used to build service addresses and to decide when to reconnect. Equality
 * compares Target with EqualsIC, plus Port, Type and Service, and leaves Callback out.
 */
using System;

namespace Dradetor.Net
{
	public class IPCWire : IEquatable <IPCWire>
	{
		public			IPCWire (string target = "localhost", int port = 0, Protocol type = Protocol.Tcp, Type callback = null, string service = "PXService")
		{
			Target		= target;
			Port		= port;
			Type		= type;
			Callback	= callback;
			Service 	= service;
		}

		public string	Target { get; private set; }
		public int		Port { get; private set; }
		public Protocol	Type { get; private set; }
		public Type		Callback { get; internal set; }
		public string	Service { get; private set; }

		public override bool Equals (object obj)
		{
			return Equals ( obj as IPCWire );
		}

		public bool Equals (IPCWire other)
		{
			if (other == null) {
				return false;
			}
			return Target.EqualsIC ( other.Target )
				&& Port == other.Port
				&& Type == other.Type
				&& Service == other.Service
				;
		}

		public override int GetHashCode ()
		{
			// The hash comes from ToString, which means from Target and Port only.
			return ToString ().GetHashCode ();
		}

		public override string ToString ()
		{
			return $"{Target}:{Port}";
		}
	}
}
