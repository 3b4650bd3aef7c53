/*
 * Defines the WCF contracts for a session-based duplex service. Clients call IPXService operations
 * to load and save content, read and write thumbnails, run queries and commands, manage event
 * subscriptions and dispatch generic EDo operations. The server pushes events back over the same
 * session through IPXCallback. IPXChannel adds Task-returning forms that reuse the synchronous
 * operations' Action strings, so they reach the same server operations. The enums carry result
 * codes, operation selectors and event kinds.
 */
using Dradetor.Internal;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.IO;
using System.Threading.Tasks;
using System;

namespace Dradetor.Net {
	/// <summary>
	/// Callback from server to client side
	/// </summary>
	public interface IPXCallback {
		/// <summary>
		/// One-way, so the server does not wait for the client to handle the call, and several
		/// events can arrive in one array.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void OnEvent(EventData[] data);
	}


	/// <summary>
	/// PX Service client contract
	/// </summary>
	[ServiceContract(Namespace = "IMM",
		SessionMode = SessionMode.Required, CallbackContract = typeof(IPXCallback))]
	public interface IPXChannel : IPXService {
		/// <summary>
		/// Uses the same Action and ReplyAction as the synchronous Load, so it reaches the same
		/// server operation and the client can await the reply instead of blocking on it.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/Load", ReplyAction = "IMM/IPXserver/Out/Load")]
		Task<Stream> LoadAsync(object id, short revision, string url);
		[OperationContract(Action = "IMM/IPXserver/LoadBatch", ReplyAction = "IMM/IPXserver/Out/LoadBatch")]
		Task<Stream> LoadBatchAsync(List<ContentRefMsg> docrefs);
		/// <summary>
		/// Async form of GetThumbnail, bound to the same action pair.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/GetThumbnail", ReplyAction = "IMM/IPXserver/Out/GetThumbnail")]

		Task<Tuple<short, byte[]>> GetThumbnailAsync(object id, short revision);
		[OperationContract(Action = "IMM/IPXserver/Query", ReplyAction = "IMM/IPXserver/Out/Query")]
		Task<PXTableData> QueryAsync(QueryMsg data);
		[OperationContract(Action = "IMM/IPXserver/QueryOne", ReplyAction = "IMM/IPXserver/Out/QueryOne")]
		Task<object> QueryOneAsync(QueryData data);
		[OperationContract(Action = "IMM/IPXserver/QueryList", ReplyAction = "IMM/IPXserver/Out/QueryList")]
		Task<List<object>> QueryListAsync(QueryData data);
		/// <summary>
		/// Keeps the synchronous Do's named tuple of status and payload inside the Task.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/Do", ReplyAction = "IMM/IPXserver/Out/Do")]
		Task<(ERes status, byte[] data)> DoAsync(EDo op, byte[] data);
	}


	/// <summary>
	/// PX Service contract
	/// </summary>
	[ServiceContract(Namespace = "IMM", SessionMode = SessionMode.Required, CallbackContract = typeof(IPXCallback))]
	public interface IPXService {
		/// <summary>
		/// SessionMode.Required needs a session-capable binding, and the IPXCallback channel for
		/// events is tied to that session.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/Ping", ReplyAction = "IMM/IPXserver/Out/Ping")]
		ERes Ping();
		[OperationContract(Action = "IMM/IPXserver/IsRunning", ReplyAction = "IMM/IPXserver/Out/IsRunning")]
		bool IsRunning();
		[OperationContract(Action = "IMM/IPXserver/Load", ReplyAction = "IMM/IPXserver/Out/Load")]
		Stream Load(object id, short revision, string url);
		[OperationContract(Action = "IMM/IPXserver/LoadBatch", ReplyAction = "IMM/IPXserver/Out/LoadBatch")]
		Stream LoadBatch(List<ContentRefMsg> docrefs);
		/// <summary>
		/// One-way, so the caller gets no reply and no server-side error comes back from the save.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/Save", IsOneWay = true)]
		void Save(ContentMsg content);
		[OperationContract(Action = "IMM/IPXserver/GetThumbnail", ReplyAction = "IMM/IPXserver/Out/GetThumbnail")]
		Tuple<short, byte[]> GetThumbnail(object id, short revision);
		/// <summary>
		/// One-way like Save, so a thumbnail write is not confirmed to the caller.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/SetThumbnail", IsOneWay = true)]
		void SetThumbnail(object id, short revision, byte[] data, short format);
		[OperationContract(Action = "IMM/IPXserver/Exec", ReplyAction = "IMM/IPXserver/Out/Exec")]
		int Exec(QueryData data);
		[OperationContract(Action = "IMM/IPXserver/BatchExec", ReplyAction = "IMM/IPXserver/Out/BatchExec")]
		int BatchExec(BatchQuery data);
		[OperationContract(Action = "IMM/IPXserver/ExecInsert", ReplyAction = "IMM/IPXserver/Out/ExecInsert")]
		int ExecInsert(QueryData data);
		[OperationContract(Action = "IMM/IPXserver/BatchExecInsert", ReplyAction = "IMM/IPXserver/Out/BatchExecInsert")]
		int BatchExecInsert(BatchQuery batch);
		[OperationContract(Action = "IMM/IPXserver/Query", ReplyAction = "IMM/IPXserver/Out/Query")]
		PXTableData Query(QueryMsg data);
		[OperationContract(Action = "IMM/IPXserver/QueryBatch", ReplyAction = "IMM/IPXserver/Out/QueryBatch")]
		PXTableData QueryBatch(BatchQueryMsg data);
		[OperationContract(Action = "IMM/IPXserver/QueryOne", ReplyAction = "IMM/IPXserver/Out/QueryOne")]
		object QueryOne(QueryData data);
		[OperationContract(Action = "IMM/IPXserver/QueryList", ReplyAction = "IMM/IPXserver/Out/QueryList")]
		List<object> QueryList(QueryData data);
		[OperationContract(Action = "IMM/IPXserver/ResetDatabase", ReplyAction = "IMM/IPXserver/Out/ResetDatabase")]
		void ResetDatabase(bool dropExisting);
		/// <summary>
		/// Request-reply, so the call returns only after the server has processed the filter.
		/// Matching events then arrive through IPXCallback.OnEvent.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/WatchEvent", ReplyAction = "IMM/IPXserver/Out/WatchEvent")]
		void WatchEvent(EventFilter filter);
		[OperationContract(Action = "IMM/IPXserver/UnwatchEvent", ReplyAction = "IMM/IPXserver/Out/UnwatchEvent")]
		void UnwatchEvent(EventFilter filter);
		/// <summary>
		/// One-way, so raising an event does not block the caller.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/FireEvent", IsOneWay = true)]
		void FireEvent(EventData data);
		/// <summary>
		/// Generic dispatch: op selects the action, and the request and reply payloads are opaque
		/// bytes whose layout depends on op.
		/// </summary>
		[OperationContract(Action = "IMM/IPXserver/Do", ReplyAction = "IMM/IPXserver/Out/Do")]
		(ERes status, byte[] data) Do(EDo op, byte[] data);
		[OperationContract(Action = "IMM/IPXserver/GetINIValue", ReplyAction = "IMM/IPXserver/Out/GetINIValue")]
		string GetINIValue(string section, string key);
	}
	/// <summary>
	/// Not marked as a data contract, so it is not part of the wire types declared here.
	/// </summary>
	public enum Protocol { Any, Pipe, Tcp }

	/// <summary>
	/// Values with no explicit number count up from the previous one: False is 1, so SerialExpired
	/// is 2 and LicenseLeaseExpired is 27. Inserting a member shifts every later number in its
	/// block.
	/// </summary>
	[DataContract]
	public enum ERes {
		[EnumMember]
		Unknown = -1,
		[EnumMember]
		OK = 0,
		[EnumMember]
		False = 1,
		[EnumMember]
		SerialExpired,
		[EnumMember]
		IDExpired,
		[EnumMember]
		SignatureChanged,
		[EnumMember]
		UnsupportedDBVersion,
		[EnumMember]
		UsedSerialNo,
		[EnumMember]
		InvalidOrDamagedData,
		[EnumMember]
		UnsupportedProductVersion,
		[EnumMember]
		ConnectionError,
		[EnumMember]
		CommunicationError,
		[EnumMember]
		SessionError,
		[EnumMember]
		InvalidProductName,
		[EnumMember]
		InvalidSerial,
		[EnumMember]
		InvalidUserDetails,
		[EnumMember]
		LibraryNotInitialized,
		[EnumMember]
		MissingLicenseFile,
		[EnumMember]
		InvalidLicenseOperation,
		[EnumMember]
		ActivationError,
		[EnumMember]
		AuthorizationError,
		[EnumMember]
		UnsupportedClientVersion,
		[EnumMember]
		IncorrectLicenseType,
		[EnumMember]
		ActivationRequestExpired,
		[EnumMember]
		SystemClockRegressed,
		[EnumMember]
		InvalidLicenseLease,
		[EnumMember]
		LicenseUpdated,
		[EnumMember]
		SerialDeactivated,
		[EnumMember]
		LicenseLeaseExpired,


		/// <summary>
		/// Restarts numbering for a second block: InvalidArgs becomes 10001 and TaskLockInUse
		/// 10006.
		/// </summary>
		[EnumMember]
		Fail = 10000,
		[EnumMember]
		InvalidArgs,
		[EnumMember]
		UnsupportedOp,
		[EnumMember]
		UnknownError,
		[EnumMember]
		LicenseNotAvailableOrExpired,
		[EnumMember]
		InvalidTaskId,
		[EnumMember]
		TaskLockInUse
	}
	/// <summary>
	/// After GetManifest = 1 the members count up, so DownloadUpdates is 2 and RestoreTestBackup is
	/// 11. Reflect stays apart at -999.
	/// </summary>
	[DataContract]
	public enum EDo {
		[EnumMember]
		Reflect = -999,
		[EnumMember]
		GetManifest = 1,
		[EnumMember]
		DownloadUpdates,
		[EnumMember]
		BeginSession,
		[EnumMember]
		EndSession,
		[EnumMember]
		GetSeats,
		[EnumMember]
		GetFeatures,
		[EnumMember]
		ClearCaches,
		[EnumMember]
		AcquireTaskLock,
		[EnumMember]
		CheckTaskLock,
		[EnumMember]
		GetTimestamp,
		[EnumMember]
		RestoreTestBackup,
	}
	/// <summary>
	/// Numbered from 1 up to MachineQueueChanged at 8.
	/// </summary>
	[DataContract]
	public enum EventID {
		[EnumMember]
		ConfigChanged = 1,
		[EnumMember]
		TableChanged,
		[EnumMember]
		StateChanged,
		[EnumMember]
		TaskSubmitted,
		[EnumMember]
		WatchSettingsChanged,
		[EnumMember]
		DBReset,
		[EnumMember]
		ServerMsg,
		[EnumMember]
		MachineQueueChanged,
	}
	/// <summary>
	/// Several names share a number, so a numeric value alone does not pick one name. Created,
	/// Deleted and Updated use the bit values 1, 2 and 4.
	/// </summary>
	[DataContract]
	public enum EventOp {
		[EnumMember]
		None = 0,
		[EnumMember]
		Created = 1,
		[EnumMember]
		Deleted = 2,
		[EnumMember]
		Updated = 4,
		/// <summary>
		/// StateEntred and StateExited reuse the numbers of Created and Deleted.
		/// </summary>
		[EnumMember]
		StateEntred = 1,
		[EnumMember]
		StateExited = 2,
		/// <summary>
		/// InfoMsg through ErrorMsg are 1 to 3, reusing the numbers above again.
		/// </summary>
		[EnumMember]
		InfoMsg = 1,
		[EnumMember]
		WarningMsg = 2,
		[EnumMember]
		ErrorMsg = 3,
		/// <summary>
		/// DBChanged equals ErrorMsg at 3.
		/// </summary>
		[EnumMember]
		DBChanged = 3,
		/// <summary>
		/// ObjChanged is 6, the bits of Deleted and Updated combined. ConfigReset follows
		/// implicitly at 7.
		/// </summary>
		[EnumMember]
		ObjChanged = 6,
		[EnumMember]
		ConfigReset
	}
}
