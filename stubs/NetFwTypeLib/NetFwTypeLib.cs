// Stands in for the Windows Firewall COM type library: the interfaces and constants the
// installer uses. Its classes, which Windows creates by ProgID, stand in FwPolicy2.cs.
using System.Collections;

namespace NetFwTypeLib
{
	public enum NET_FW_ACTION_
	{
		NET_FW_ACTION_BLOCK = 0,
		NET_FW_ACTION_ALLOW = 1,
		NET_FW_ACTION_MAX = 2,
	}

	public enum NET_FW_PROFILE_TYPE2_
	{
		NET_FW_PROFILE2_DOMAIN = 1,
		NET_FW_PROFILE2_PRIVATE = 2,
		NET_FW_PROFILE2_PUBLIC = 4,
		NET_FW_PROFILE2_ALL = 2147483647,
	}

	public enum NET_FW_IP_PROTOCOL_
	{
		NET_FW_IP_PROTOCOL_TCP = 6,
		NET_FW_IP_PROTOCOL_UDP = 17,
		NET_FW_IP_PROTOCOL_ANY = 256,
	}

	public interface INetFwRule
	{
		string Name { get; set; }
		string Description { get; set; }
		string ApplicationName { get; set; }
		string serviceName { get; set; }
		int Protocol { get; set; }
		string LocalPorts { get; set; }
		NET_FW_ACTION_ Action { get; set; }
		bool Enabled { get; set; }
		int Profiles { get; set; }
	}

	public interface INetFwRules : IEnumerable
	{
		int Count { get; }
		void Add(INetFwRule rule);
		void Remove(string name);
		INetFwRule Item(string name);
	}

	public interface INetFwPolicy2
	{
		INetFwRules Rules { get; }
	}
}
