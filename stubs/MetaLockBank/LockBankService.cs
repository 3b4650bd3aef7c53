// Stand-in for the cloud licence service "MetaLockBank" (net.tcp://<host>:7567/Lanmetec/MetaLockBank), which
// activates, renews and releases licences. This one holds no serials: it answers the version and time queries
// and refuses every licence operation.
using System;
using System.ServiceModel;
using System.Text;
using Locking;

namespace MetaLockBank
{
	[ServiceContract(Namespace = "Lanmetec")]
	public interface ILocking
	{
		[OperationContract(Action = "IMM/ILocking/Perform", ReplyAction = "IMM/ILocking/PerformResponse")]
		Tuple<int, byte[]> Perform(int operation, byte[] data);
	}

	public class LockBankService : ILocking
	{
		public Tuple<int, byte[]> Perform(int operation, byte[] data)
		{
			data.DecodeS(out var version, out _);
			var (err, reply) = Answer((OP)operation);
			return Tuple.Create((int)err, reply.EncodeS(version));
		}

		static (ERR, byte[]) Answer(OP op)
		{
			switch (op)
			{
				case OP.GetVersion:
					return (ERR.OK, "1".ToB());
				case OP.TSNow:
					return (ERR.OK, DateTime.UtcNow.ToFileTimeUtc().ToB());
				case OP.Activate:
				case OP.Renew:
				case OP.Release:
				case OP.UpdateProduct:
				case OP.GetSerialTimestamp:
					return (ERR.InvalidSerialNo, "The serial number is not registered".ToB());
				default:
					return (ERR.UnsupportedOp, new byte[0]);
			}
		}

		/// <summary>
		/// Opens the service on this machine at the given port.
		/// </summary>
		public static ServiceHost Start(int port = 7567)
		{
			var binding = new NetTcpBinding { Security = { Mode = SecurityMode.None } };
			var host = new ServiceHost(typeof(LockBankService));
			host.AddServiceEndpoint(typeof(ILocking), binding, new Uri($"net.tcp://localhost:{port}/Lanmetec/MetaLockBank"));
			host.Open();
			return host;
		}
	}
}
