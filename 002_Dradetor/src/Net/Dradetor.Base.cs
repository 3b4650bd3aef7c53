/*
 * Runs a request/reply protocol over local named pipes, and defines the message and data types
 * carried over it. A client obtained through ClientBase.GetClient opens a PipeClient on a numbered
 * pipe and sends a command byte, a length and a JSON payload. A PipeServer subclass (AgentServer
 * or Monitor.Server) handles each connection one at a time in its Run loop and returns a result
 * byte, a length and data. Agents listen on pipe 11200 plus their id, and the monitor listens on
 * 10200. The remaining types are WorkChunk, Results, Status, the query messages and PXTableData,
 * which packs a DataTable into a binary stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Dradetor.Net {
	/// WorkChunk
	public class WorkChunk {
		
		/// <summary>
		/// Each new chunk takes the next value of a process-wide counter, updated atomically, so
		/// the first chunk gets 1. The public ID setter lets a chunk deserialized by
		/// System.Text.Json keep the sender's ID.
		/// </summary>
		public WorkChunk() {
			ID = Interlocked.Increment(ref sID);
		}
		private static int sID;

		public WorkChunk(EWork work) : this() {
			Action = work;
			Items = new List<Id>();
		}
		public WorkChunk(EWork work, string name) : this() {
			Action = work;
			Items = new List<Id>();
			Name = name;
		}
		/// <summary>
		/// Chains through the named constructor with an empty name, so LockID falls back to hashing
		/// the item list.
		/// </summary>
		public WorkChunk(EWork work, IEnumerable<Id> items) : this(work, "") {
			Items = items.ToList();
		}

		public int ID { get; set; }
		/// Action
		public EWork Action { get; set; }
		/// Agent 
		public int Agent { get; set; } = 0;
		public IList<Id> Items { get; set; }
		public WorkChunk.EFlags Flags { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Chunks with the same Action and the same Name, or with a blank Name and the same items,
		/// share a lock key whatever their ID. For example, Action X with Name "abc" hashes the
		/// string "X|abc".
		/// </summary>
		public long LockID {
			get {
				return Name.IsBlank() ? GetLockID(Action, Items) : GetLockID(Action, Name);
			}
		}
		/// <summary>
		/// Hashing uses only ID. Equals is not overridden, so equality stays by reference.
		/// </summary>
		public override int GetHashCode() {
			return ID.GetHashCode();
		}

		public static long GetLockID(EWork work, string key) {
			return $"{work}|{key}".GetLongHash();
		}
		/// <summary>
		/// The items are joined by ToCSV, so the same ids in a different order give a different
		/// string and usually a different key.
		/// </summary>
		public static long GetLockID(EWork work, IEnumerable<Id> ids) {
			return $"{work}|{ids.ToCSV()}".GetLongHash();
		}

		/// EFlags
		public enum EFlags : int {
			None = 0,
			Last = 1,
			InProc = 2,
		}
	} //WorkChunk

	/// Results
	public class Results {
		public static readonly Results Empty = new Results();

		/// <summary>
		/// OKCount and Errors are computed from All on every read, so they reflect later changes to
		/// the list. Any result other than OK counts as an error.
		/// </summary>
		public int OKCount { get { return All.Count(x => x.Result == EWorkResult.OK); } }
		public IEnumerable<WorkResult> Errors { get { return All.Where(x => x.Result != EWorkResult.OK); } }
		public List<WorkResult> All { get; set; } = new List<WorkResult>();
	} //Results

	/// WorkResult
	public class WorkResult {
		public Id In { get; set; }
		public Id Out { get; set; }
		public EWorkResult Result { get; set; }
		public List<Status> Status { get; set; }

		public override string ToString() {
			// Only the first status is printed, or nothing when the list is empty.
			return $"{In},{Out},{Result},Status[0]={Status.FirstOrDefault()}";
		}
	} //WorkResult

	/// Status
	public class Status {
		public Status() { }
		public Status(St st, S state, E errorCode) {
			Value = st;
			State = state;
			Error = errorCode;
		}
		/// <summary>
		/// The summary value is derived from the state: St.Err when the state reports an error,
		/// otherwise St.NA.
		/// </summary>
		public Status(S state, E err, string name = null) : this(state.IsError() ? St.Err : St.NA, state, err) {
			Name = name;
		}

		/// Status
		public St Value { get; set; }
		/// State
		public S State { get; set; }
		/// ErrorCode
		public E Error { get; set; }
		public string Name { get; set; }
		public EWorkResult ER { get; set; }
		public bool IsError { get { return State.IsError(); } }

		public (St, S, E) Get() {
			return (Value, State, Error);
		}

		public override string ToString() {
			return $"{ER}({Name},St:{Value},S:{State},E:{Error})";
		}
		/// <summary>
		/// Writes only Value, State and Error as comma-separated shorts, which is the form TryParse
		/// reads back. Name and ER are not carried.
		/// </summary>
		public string ToS() {
			return $"{(short)Value},{(short)State},{(short)Error}";
		}
		/// <summary>
		/// The input needs exactly three comma-separated parts, each parsing as a short after
		/// trimming. For example, "1, 2,3" gives Value (St)1, State (S)2 and Error (E)3, while
		/// "1,2" or "1,x,3" returns false with status null.
		/// </summary>
		public static bool TryParse(string value, out Status status) {
			status = null;
			var parts = value.Split(',');
			if (parts.Length != 3) {
				return false;
			}
			var s = parts.Select(x => (short.TryParse(x.Trim(), out var n), n)).ToArray();
			if (s.Any(x => !x.Item1)) {
				return false;
			}
			status = new Status((St)s[0].n, (S)s[1].n, (E)s[2].n);
			return true;
		}
		public void Reset() {
			Value = St.OK;
			State = S.OK;
			Error = E.OK;
		}
	} //Status
} //Dradetor.Net

namespace Dradetor.Net {
	/// Bool
	public class Bool {
		public bool Value { get; set; }
	} //Bool

	/// UserCredential
	public class UserCredential {
		/// UserName
		public string Login { get; set; }
		/// UserPass
		public string Password { get; set; }
	} //UserCredential
} //Dradetor.Net

namespace Dradetor.Net {
	/// ServiceBase
	public class ServiceBase : IService {
		public void Ping() { }
	} //ServiceBase
	
	/// ClientBase
	public class ClientBase : IDisposable {
		private bool mDisposed;
		protected PipeClient mChannel;

		protected ClientBase(PipeClient channel) {
			mChannel = channel;
		}
		/// <summary>
		/// Sends a Version request as a probe, and any exception counts as not connected.
		/// PipeClient.Do closes the pipe after each call, so each probe opens a fresh connection.
		/// </summary>
		public bool IsConnected {
			get {
				try {
					return mChannel.Do(EPipeCmd.Version, BA.NoBytes).Result == EPipeResult.OK;
				} catch {
					return false;
				}
			}
		}
		public void Dispose() {
			if (mDisposed) {
				return;
			}
			mDisposed = true;
			mChannel?.Dispose();
		}

		/// <summary>
		/// Each attempt waits 100 ms plus 20 ms per earlier attempt, so the tenth attempt waits 280
		/// ms. With a factory there are ten attempts and the factory is started at most once, after
		/// the first failure; without one there are two. The loop stops at the first Connect that
		/// does not throw, and an unconnected attempt sleeps a random time from BA.Random between
		/// 100 and 100 plus the timeout. The channel is returned even when no attempt connected.
		/// </summary>
		private static PipeClient GetChannel(int port, Action factory = null) {
			var channel = new PipeClient(port);
			var isConnected = false;
			var factoryRun = false;
			var tries = (factory != null) ? 10 : 2;
			for (var _ = 0; _ < tries; _++) {
				var timeout = 100 + _ * 20;
				try {
					isConnected = channel.Connect(timeout);
					break;
				} catch (Exception) {
					if (factory != null && !factoryRun) {
						factory();
						factoryRun = true;
					}
				} finally {
					if (!isConnected) {
						Thread.Sleep(BA.Random(100, 100 + timeout));
					}
				}
			}
			return channel;
		}
		protected static TClient GetClient<TClient>(int port, Action factory = null) where TClient : ClientBase {
			var channel = GetChannel(port, factory);
			var type = typeof(TClient);
			// The constructor is found by reflection, so it may be private. Agent and Monitor each
			// declare a private constructor taking a PipeClient.
			var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [typeof(PipeClient)], null);
			if (ctor == null) {
				throw new PXDebugError("Expecting a constructor: {0} ({1})", type.Name, typeof(PipeClient).Name);
			}
			return ctor.Invoke(new object[] { channel }) as TClient;
		}
	} //ClientBase

	/// Agent
	public class Agent : ClientBase, IAgent {
		private IAgent mAgent;
		private static AgentServer sIt;
		public static string AgentApp;
		const int BasePort = 11200;

		/// <summary>
		/// Wraps an in-process implementation with no channel. Calls go straight to it, and Dispose
		/// does nothing because the channel is null.
		/// </summary>
		public Agent(IAgent agent) : base(null) {
			mAgent = agent;
		}
		private Agent(PipeClient channel) : base(channel) {
			mAgent = new AgentProxy(channel);
		}

		public bool Ready { get { return mAgent.IsReady().Value; } }
		public Results Do(WorkChunk work) {
			return mAgent.Do(work);
		}
		public void Post(WorkChunk work) {
			mAgent.Post(work);
		}
		public Dradetor.Net.Bool IsReady() {
			return mAgent.IsReady();
		}
		public void Ping() {
			mAgent.Ping();
		}

		/// <summary>
		/// When canstart is set, a failed first connection launches the agent process, and the
		/// retry loop then keeps trying while it starts.
		/// </summary>
		public static Agent Get(int id, bool canstart = true) {
			var port = BasePort + id;
			if (canstart) {
				return ClientBase.GetClient<Agent>(port, () => StartAgent(id));
			}
			return ClientBase.GetClient<Agent>(port);
		}
		public static Agent Get(IAgent imp) {
			return new Agent(imp);
		}
		/// <summary>
		/// Returns false if a pipe for this agent's port already exists. Otherwise it runs the
		/// server loop; Run's Task is not awaited here.
		/// </summary>
		public static bool Start<TSvcImp>(int agentid) where TSvcImp : IAgent, new() {
			BA.AgentID = agentid;
			var port = BasePort + BA.AgentID;
			if (PipeServer.Running(port)) {
				BA.Out("Agent {1} already running on port: {0}. Terminating.", port, agentid);
				return false;
			}
			BA.Out("Starting Agent {1} on port: {0}...", port, agentid);
			Console.Title = AgentTitle;
			sIt = new AgentServer(new TSvcImp(), port);
			sIt.Run();
			return true;
		}
		/// <summary>
		/// The title numbers agents from 1, so agent 0 shows as "1. Fennoza engine". ShowWindow
		/// finds the window by this title for the current BA.AgentID.
		/// </summary>
		internal static string AgentTitle {
			get {
				return $"{BA.AgentID + 1}. Fennoza engine";
			}
		}

		private static ProcessWindowStyle GetWindowStyle(ProcessWindowStyle devStyle = ProcessWindowStyle.Minimized) {
			// Outside developer machines the agent window is always hidden.
			if (!BA.DeveloperMC) { return ProcessWindowStyle.Hidden; }
			return devStyle;
		}

		/// <summary>
		/// A positive flag also brings the found window to the foreground.
		/// </summary>
		public static void ShowWindow(int flag) {
			var hand = SafeNativeMethods.FindWindow(null, AgentTitle);
			if (hand != IntPtr.Zero) {
				hand.ShowWindow(EShowWin.Show);
				if (flag > 0) {
					SafeNativeMethods.SetForegroundWindow(hand);
				}
			}
		}
		/// <summary>
		/// The agent process receives its id as "agentid=&lt;id&gt;".
		/// </summary>
		internal static void StartAgent(int id) {
			var psi = new ProcessStartInfo {
				FileName = AgentApp,
				Arguments = "agentid=" + id.ToString(),
				UseShellExecute = true,
				WindowStyle = Agent.GetWindowStyle(ProcessWindowStyle.Minimized)
			};
			Process.Start(psi);
		}

		private class AgentProxy : ClientBase, IAgent {
			public AgentProxy(PipeClient channel) : base(channel) { }

			public bool Ready { get { return mChannel.Do(EPipeCmd.IsReady, BA.NoBytes).Result == EPipeResult.OK; } }
			public Results Do(WorkChunk work) {
				return mChannel.Do(EPipeCmd.AgentDo, work.Serialize()).Data.Deserialize<Results>();
			}
			public Bool IsReady() {
				return new Bool() { Value = Ready };
			}
			public void Ping() {
				mChannel.Do(EPipeCmd.Version, BA.NoBytes);
			}
			public void Post(WorkChunk work) {
				mChannel.Do(EPipeCmd.AgentPost, work.Serialize());
			}
		} //AgentProxy	
	
		private class AgentServer : PipeServer {
			private IAgent mImp;
			public AgentServer(IAgent imp, int id) : base(id) {
				mImp = imp;
			}
			/// <summary>
			/// IsReady answers with the result code alone: OK or False. AgentDo replies with the
			/// serialized Results, and AgentPost replies OK with no data. Any other command,
			/// including Version, goes to the base handler.
			/// </summary>
			public override Reply Do(EPipeCmd cmd, byte[] req) {
				switch (cmd) {
					case EPipeCmd.IsReady:
						return new Reply(mImp.IsReady().Value ? EPipeResult.OK : EPipeResult.False, BA.NoBytes);
					case EPipeCmd.AgentDo: {
						var work = req.Deserialize<WorkChunk>();
						return new Reply(EPipeResult.OK, mImp.Do(work).Serialize());
					}
					case EPipeCmd.AgentPost: {
						var work = req.Deserialize<WorkChunk>();
						mImp.Post(work);
						return new Reply(EPipeResult.OK, BA.NoBytes);
					}
				}
				return base.Do(cmd, req);
			}
		} //AgentServer
	} //Agent

	/// Monitor
	public class Monitor : ClientBase {
		const int Port = 10200;
		private static Server sIt;

		private Monitor(PipeClient channel) : base(channel) {
		}
		public void Login(string user, string password) {
			var uc = new UserCredential { Login = user, Password = password };
			mChannel.Do(EPipeCmd.Login, uc.Serialize());
		}
		
		public static Monitor Get() {
			return ClientBase.GetClient<Monitor>(Port);
		}
		public static bool Start<TSvcImp>() where TSvcImp : IMonitor, new() {
			sIt = new Server(new TSvcImp());
			sIt.Run();
			return true;
		}

		private class Server : PipeServer {
			private IMonitor mImp;
			public Server(IMonitor imp) : base(Port) {
				mImp = imp;
			}
			/// <summary>
			/// Only Login is handled here, and it always replies OK with no data. Other commands go
			/// to the base handler.
			/// </summary>
			public override Reply Do(EPipeCmd cmd, byte[] req) {
				var reply = new Reply(EPipeResult.OK, BA.NoBytes);
				if (cmd == EPipeCmd.Login) {
					mImp.Login(req.Deserialize<UserCredential>());
					return reply;
				}
				return base.Do(cmd, req);
			}
		}
	} //Monitor
} //Dradetor.Net

namespace Dradetor.Net {
	/// PipeCfg
	static class PipeCfg { 
		/// <summary>
		/// Pipe names are this prefix, a dot, and the port number.
		/// </summary>
		public static readonly string IPCUrl = "IPC.PXLocalPipe.Channel";
	} //PipeCfg

	/// Reply
	readonly struct Reply {
		/// <summary>
		/// Defaults to OK with no data.
		/// </summary>
		public readonly EPipeResult Result = EPipeResult.OK;
		public readonly byte[] Data = BA.NoBytes;

		public Reply(EPipeResult res, byte[] data) {
			Result = res;
			Data = data;
		}
	} //Reply

	/// PipeServer
	internal class PipeServer : IDisposable {
		private int mId;
		private NamedPipeServerStream mChannel;

		public PipeServer(int id) : this(id, CancellationToken.None) { }
		public PipeServer(int id, CancellationToken token) {
			mId = id;
			mToken = token;
		}

		private CancellationToken mToken = CancellationToken.None;
		protected static readonly byte[] Empty = [];
		private readonly List<byte> mBuffer = new List<byte>();
		private readonly byte[] mReq = new byte[16];
		private const int Version = 1;

		/// <summary>
		/// Tests for an existing pipe by its path in the local pipe namespace.
		/// </summary>
		public static bool Running(int id) {
			return File.Exists($@"\\.\pipe\{PipeCfg.IPCUrl}.{id}");
		}

		/// <summary>
		/// Returns at once if a pipe with this name already exists. The loop then serves one client
		/// per pass and disconnects it, reusing the same pipe instance for the next client. A
		/// request is a command byte, a length from bytes 1 to 4 read by ToN, and that many payload
		/// bytes. Zero bytes read, a zero command, a negative length or a short payload ends the
		/// connection without a reply.
		/// </summary>
		public async Task Run() {
			var pipe = $"{PipeCfg.IPCUrl}.{mId}";
			if (Running(mId)) {
				return;
			}
			while (true) {
				if (mToken.IsCancellationRequested) {
					return;
				}
				try {
					if (mChannel == null) {
						var security = CreatePipeSecurity();
						mChannel = NamedPipeServerStreamAcl.Create(pipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
					}
					await mChannel.WaitForConnectionAsync(mToken);
					if (mChannel.IsConnected) {
						var n = await mChannel.ReadAsync(mReq, 0, 5, mToken);
						var cmd = (EPipeCmd)mReq[0];
						if (n == 0 || (byte)cmd == 0) {
							mChannel.Disconnect();
							continue;
						}
						var c = mReq.ToN(1);
						if (c < 0) {
							mChannel.Disconnect();
							continue;
						}
						var req = await ReadPayloadAsync(c);
						if (req.Length < c) {
							mChannel.Disconnect();
							continue;
						}
						// The reply mirrors the request layout: a result byte, then the data
						// length encoded by ToB, then the data. mBuffer is reused, which works
						// because one connection is served at a time.
						var r = Do(cmd, req);
						mBuffer.Clear();
						mBuffer.Add((byte)r.Result);
						mBuffer.AddRange(r.Data.Length.ToB());
						mBuffer.AddRange(r.Data);
						req = mBuffer.ToArray();
						await mChannel.WriteAsync(req, 0, req.Length, mToken);
						await mChannel.FlushAsync(mToken);
						mChannel.WaitForPipeDrain();
						mChannel.Disconnect();
					}
				} catch (Exception e) when (e is IOException || mChannel != null) {
					Console.WriteLine(e);
					mChannel?.Dispose();
					mChannel = null;
				}
			}
		}
		/// <summary>
		/// The base handler replies OK to every command, with the protocol version for Version and
		/// empty data otherwise.
		/// </summary>
		public virtual Reply Do(EPipeCmd cmd, byte[] req) {
			var data = (cmd == EPipeCmd.Version) ? Version.ToB() : Empty;
			return data.Reply();
		}

		/// <summary>
		/// Reads in chunks of up to 4096 bytes until count bytes arrive or the stream ends. A count
		/// of 10000 reads 4096, 4096 and then 1808. A shorter result tells the caller the client
		/// stopped early.
		/// </summary>
		private async Task<byte[]> ReadPayloadAsync(int count) {
			using (var stm = new MemoryStream()) {
				var chunk = new byte[4096];
				while (stm.Length < count) {
					var n = await mChannel.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, count - stm.Length), mToken);
					if (n == 0) {
						break;
					}
					stm.Write(chunk, 0, n);
				}
				return stm.ToArray();
			}
		}

		public void Dispose() {
			mChannel?.Dispose();
			mChannel = null;
		}

		/// <summary>
		/// Called each time Run creates the pipe.
		/// </summary>
		internal static PipeSecurity CreatePipeSecurity() {
			var security = new PipeSecurity();
			var user = WindowsIdentity.GetCurrent().User;
			// Read/write access is granted to this process's account only: the engine starts its
			// agents, and the desktop its monitor, under the same account.
			security.SetAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, AccessControlType.Allow));
			return security;
		}
	} //PipeServer

	/// PipeClient
	public class PipeClient : IDisposable {
		private int mId;
		private NamedPipeClientStream mChannel;
		private List<byte> mBuffer = new List<byte>(16);
		
		public PipeClient(int id) {
			mId = id;
		}

		public bool IsConnected { get { return mChannel?.IsConnected ?? false; } }

		/// <summary>
		/// Connect throws when the timeout passes, which GetChannel treats as a failed attempt.
		/// </summary>
		public bool Connect(int timeout = 250) {
			if (IsConnected) {
				return true;
			}
			if (mChannel == null) {
				mChannel = new NamedPipeClientStream(".", $"{PipeCfg.IPCUrl}.{mId}", PipeDirection.InOut);
			}
			mChannel.Connect(timeout);
			return mChannel.IsConnected;
		}
		public void Close() {
			mChannel?.Dispose();
			mChannel = null;
		}

		protected static readonly byte[] Empty = [];
		/// <summary>
		/// A single call connects if needed, writes the framed request, then reads the result byte,
		/// the 4-byte length and the data. The length is read into the request array, which always
		/// holds at least five bytes. The pipe is closed in finally, so the next call reconnects,
		/// which matches the server disconnecting after each reply.
		/// </summary>
		internal virtual Reply Do(EPipeCmd cmd, byte[] req) {
			try {
				Connect();
				if (!mChannel.IsConnected) {
					return BA.NoBytes.Reply(EPipeResult.NoConnection);
				}
				mBuffer.Clear();
				mBuffer.Add((byte)cmd);
				mBuffer.AddRange(req.Length.ToB());
				mBuffer.AddRange(req);
				var data = mBuffer.ToArray();
				mChannel.Write(data, 0, data.Length);
				mChannel.Flush();
				mChannel.WaitForPipeDrain();

				var r = (EPipeResult)(byte)mChannel.ReadByte();
				mChannel.Read(data, 0, 4);
				var c = data.ToN(0);
				data = (c == 0) ? Empty : new byte[c];
				mChannel.Read(data, 0, data.Length);
				return data.Reply(r);
			} finally { 
				Close(); 
			}
		}
		public void Dispose() {
			Close();
		}
	} //PipeClient

	/// PipeExtensions
	static class PipeExtensions {
		internal static Reply Reply(this byte[] data, EPipeResult res = EPipeResult.OK) {
			return new Reply(res, data);
		}
		/// <summary>
		/// Objects travel as UTF-8 JSON written by System.Text.Json.
		/// </summary>
		internal static byte[] Serialize<T>(this T obj) {
			using (var stm = new MemoryStream()) {
				JsonSerializer.Serialize(stm, obj);
				return stm.ToArray();
			}
		}
		internal static T Deserialize<T>(this byte[] data) {
			using (var stm = new MemoryStream(data)) {
				return JsonSerializer.Deserialize<T>(stm);
			}
		}
	} //PipeExtensions
} //Dradetor.Net

namespace Dradetor.Net {
	/// ContentMsg
	[MessageContract]
	public class ContentMsg {
		public ContentMsg() {}
		/// <summary>
		/// The id is unboxed to int, so a boxed value of any other type throws
		/// InvalidCastException.
		/// </summary>
		public ContentMsg(Stream stm, object id, short revision, string url) {
			Id = (int)id;
			Revision = revision;
			Url = url;
			Data = stm;
		}
		
		/// ID
		// An int, not an object: Mono's WCF cannot read back an object header (an xsi:typed value).
		[MessageHeader]
		public int Id { get; set; }
		/// Revision
		[MessageHeader]
		public short Revision { get; set; }
		/// Url
		[MessageHeader]
		public string Url { get; set; }
		/// Hash
		[MessageHeader]
		public string Hash { get; set; }
		/// ContentStream
		[MessageBodyMember]
		public Stream Data { get; set; }
	} //ContentMsg 

	/// ContentRefMsg
	[MessageContract]
	public class ContentRefMsg {
		/// ID
		[MessageBodyMember]
		public object ID;
		/// Revision
		[MessageBodyMember]
		public short Revision;
		/// Url
		[MessageBodyMember]
		public string Url;
		public ContentRefMsg() {}
		public ContentRefMsg(object id, short rev, string url) {
			ID = id;
			Revision = rev;
			Url = url;
		}
		public string ToS() {
			// Joins the three fields with backslashes, for example "5\2\page".
			return $"{ID}\\{Revision}\\{Url}";
		}
		public override string ToString() {
			return ToS();
		}
	} //ContentRefMsg

	/// QueryData
	[DataContract]
	public class QueryData : IEquatable<QueryData> {
		/// Query
		[DataMember]
		public string S;
		/// Flags
		[DataMember]
		public int Flags;
		/// Args
		[DataMember]
		public List<KeyValuePair<string, object>> Args;

		public QueryData() { }

		public QueryData(string s, List<KeyValuePair<string, object>> args = null) {
			S = s;
			Args = args;
		}
		/// <summary>
		/// S and Flags must match. Two non-null Args lists are equal when they hold the same pairs
		/// in the same order, two null lists are equal, and a null list never equals a non-null
		/// one.
		/// </summary>
		public bool Equals(QueryData other) {
			if (other == null) {
				return false;
			}
			if (S != other.S) {
				return false;
			}
			if (Flags != other.Flags) {
				return false; 
			}
			if (Args != null && other.Args != null && Args.SequenceEqual(other.Args)) {
				return true;
			}
			if (Args != other.Args) {
				return false;
			}
			return true;
		}
		public override bool Equals(object obj) {
			return Equals(obj as QueryData);
		}
		/// <summary>
		/// The hash starts from S and folds in each non-null argument value with a factor of 31.
		/// Flags and keys are left out, which still gives equal objects equal hashes.
		/// </summary>
		public override int GetHashCode() {
			var hashCode = S.GetHashCode();
			if (Args != null) {
				foreach (var pair in Args) {
					if (pair.Value != null) {
						hashCode = hashCode * 31 + pair.Value.GetHashCode();
					}
				}
			}
			return hashCode;
		}

		/// <summary>
		/// The list is created on first use, and the method returns this so calls can be chained.
		/// </summary>
		public QueryData AddArg(string key, object value) {
			if (Args == null) {
				Args = new List<KeyValuePair<string, object>>();
			}
			Args.Add(new KeyValuePair<string, object>(key, value));
			return this;
		}

		public override string ToString() {
			return S.PrintQ(Args);
		}
	} // QueryData

	/// QueryMsg
	[MessageContract]
	public class QueryMsg {
		/// QueryData
		[MessageBodyMember]
		public QueryData Q;
		public QueryMsg() {}
		public QueryMsg(QueryData q) {
			Q = q;
		}
	} // QueryMsg

	/// BatchQuery
	[DataContract]
	public class BatchQuery {
		/// QueryData
		[DataMember]
		public List<QueryData> Qs;
		public BatchQuery(IEnumerable<QueryData> queries) {
			Qs = new List<QueryData>(queries);
		}
		/// <summary>
		/// Each pair's key becomes the query text and its value becomes the argument list.
		/// </summary>
		public BatchQuery(IEnumerable<KeyValuePair<string, List<KeyValuePair<string, object>>>> queries) : this(queries.Select(x => new QueryData(x.Key, x.Value))) {
		}
	} //BatchQuery

	/// BatchQueryMsg
	[MessageContract]
	public class BatchQueryMsg {
		/// Batch
		[MessageBodyMember]
		public BatchQuery Batch;
		public BatchQueryMsg() {}
		public BatchQueryMsg(IEnumerable<KeyValuePair<string, List<KeyValuePair<string, object>>>> queries) {
			Batch = new BatchQuery(queries);
		}
	} //BatchQueryMsg
	
	/// PXTableData
	[MessageContract]
	public class PXTableData {
		/// <summary>
		/// Version 1 and Compression 0 are written as headers. The stream layout below assumes
		/// them.
		/// </summary>
		public PXTableData() {
			Version = 1;
			Compression = 0;
		}
		public PXTableData(DataTable dt) : this() {
			Serialize(dt);
		}

		/// Version
		[MessageHeader]
		public short Version { get; set; }
		/// RowCount
		[MessageHeader]
		public int RowCount { get; set; }
		/// ColumnCount
		[MessageHeader]
		public short ColumnCount { get; set; }
		/// Compression
		[MessageHeader]
		public short Compression { get; set; }
		/// Data
		[MessageBodyMember]
		public Stream Data { get; set; }

		/// <summary>
		/// Layout: for each column, a type-code byte and a length-prefixed name; then a null-bitmap
		/// word count; then the bitmap words if present; then the values of non-null cells in row
		/// order. When dt is null, Data is an empty stream and the counts keep their earlier
		/// values.
		/// </summary>
		public void Serialize(DataTable dt) {
			var stm = Data = new MemoryStream();
			if (dt == null) {
				return;
			}
			RowCount = dt.Rows.Count;
			ColumnCount = (short)dt.Columns.Count;
			try {
				var vcols = new List<TypeCode>(ColumnCount); 
				// The writer is not disposed, since disposing it would close Data.
				var bw = new BinaryWriter(stm);
				for (var index = 0; index < ColumnCount; index++) {
					var col = dt.Columns[index];
					var typeCode = DataLib.GetTypeCode(col.DataType);
					vcols.Add(typeCode);
					bw.Write((byte)typeCode);
					bw.Write(col.ColumnName);
				}
				// One bit per cell, row by row, 32 per int; a set bit means the cell has a value.
				// For example, 3 rows by 20 columns is 60 cells, which needs 2 words.
				var bits = new List<int>();
				var i = 0;
				var j = 0;
				bool anyDBNull = false;
				for (var rowIndex = 0; rowIndex < RowCount; rowIndex++) {
					var row = dt.Rows[rowIndex];
					for (var colIndex = 0; colIndex < ColumnCount; colIndex++) {
						if (bits.Count == i) {
							bits.Add(0);
						}
						if (row[colIndex] != DBNull.Value) {
							bits[i] |= (1 << j);
						} else {
							anyDBNull = true;
						}
						j++;
						if (j >= 32) {
							i++;
							j = 0;
						}
					}
				}
				// The sign of the count says whether the bitmap follows. A positive count means
				// some cell is null, so the words are written. A zero or negative count means none
				// are, so no words are written and every cell holds a value. An empty table writes
				// 0.
				bw.Write((anyDBNull) ? bits.Count : -bits.Count);
				if (anyDBNull) {
					for (var index = 0; index < bits.Count; index++) {
						bw.Write(bits[index]);
					}
				}
				for (var rowIndex = 0; rowIndex < RowCount; rowIndex++) {
					var row = dt.Rows[rowIndex];
					for (var colIndex = 0; colIndex < ColumnCount; colIndex++) {
						if (row[colIndex] != DBNull.Value) {
							DataLib.Write(bw, vcols[colIndex], row[colIndex]);
						}
					}
				}
			} finally {
				// Rewinds Data so a reader starts at the column headers.
				Data.Seek(0, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Relies on RowCount and ColumnCount already being set from the headers, and on Data being
		/// positioned at the start. Disposing the reader also closes Data, so the stream can be
		/// read only once.
		/// </summary>
		public DataTable Deserialize() {
			var dt = new DataTable("Data");
			try {
				var stm = Data;
				var vcols = new List<TypeCode>(ColumnCount);
				using (var br = new BinaryReader(stm)) {
					for (var index = 0; index < ColumnCount; index++) {
						var typeCode = (TypeCode)br.ReadByte();
						vcols.Add(typeCode);
						var colName = br.ReadString();
						dt.Columns.Add(new DataColumn(colName, DataLib.GetCorrespondingType(typeCode)));
					}
					var bits = new List<int>();
					var bitcount = br.ReadInt32();
					// A count of zero or less means no bitmap and no nulls, so every cell is read
					// from the stream.
					var hasBits = (bitcount > 0);
					if (hasBits) {
						for (int _ = 0; _ < bitcount; _++) {
							bits.Add(br.ReadInt32());
						}
					}
					var wordIndex = 0;
					var bitIndex = 0;
					for (var rowIndex = 0; rowIndex < RowCount; rowIndex++) {
						var row = dt.NewRow();
						for (var colIndex = 0; colIndex < ColumnCount; colIndex++) {
							if (hasBits) {
								// Bits are consumed in the same row-major order in which Serialize
								// set them, so each word covers 32 cells.
								if (((bits[wordIndex] >> bitIndex) & 1) == 1) {
									row[colIndex] = DataLib.Read(br, vcols[colIndex]);
								} else {
									row[colIndex] = DBNull.Value;
								}
								bitIndex++;
								if (bitIndex >= 32) {
									wordIndex++;
									bitIndex = 0;
								}
							} else {
								row[colIndex] = DataLib.Read(br, vcols[colIndex]);
							}
						}
						dt.Rows.Add(row);
					}
				}
			} catch (Exception) {
				throw;
			}
			return dt;
		}
	} //PXTableData
} //Dradetor.Net
