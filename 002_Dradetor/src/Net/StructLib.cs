/*
 * Defines the service contracts and the enums sent across them. IAgent and IMonitor extend
 * IService. IPXService is a session-based WCF contract whose clients receive events through the
 * one-way IPXCallback.OnEvent after registering with WatchEvent. IPXChannel extends it with
 * task-returning forms of several operations bound to the same Action strings. The enums give work
 * kinds and results, operation codes for Do, pipe commands and results, transport protocols,
 * remote result codes, and event IDs and operations for the callback channel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using Dradetor;

namespace Dradetor.Net
{
    #region interfaces    
    public interface IService
    {
        /// <summary>
        /// all services must implement Ping().
        /// </summary>
        void Ping();
    }

    public interface IAgent : IService
    {
        Bool IsReady();

        /// <summary>
        /// Do returns a Results value for the chunk, while Post returns nothing, so only Do gives
        /// the caller an outcome.
        /// </summary>
        Results Do(WorkChunk work);

        void Post(WorkChunk work);
    }

    public interface IMonitor : IService
    {
        void Login(UserCredential credential);
    }

    // a client can recieve callbacks only in a two-way connection, and callback contracts must be IsOneWay = true.
    public interface IPXCallback
    {
        /// <summary>
        /// Takes an array, so one callback can deliver several events at once; being one-way, the
        /// server does not wait for the client to handle them.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnEvent(EventData[] data);
    }

    // IPXService channel producer
    [System.ServiceModel.ServiceContractAttribute(Namespace = "IMM", SessionMode = SessionMode.Required, CallbackContract = typeof(IPXCallback))]
    public interface IPXChannel : IPXService
    {
        /// <summary>
        /// Reuses the Action and ReplyAction strings of IPXService.Load, which this interface
        /// inherits, to give a task-returning form; LoadBatch, GetThumbnail, Query, QueryOne,
        /// QueryList and Do below pair up the same way.
        /// </summary>
        [OperationContract(Action = "IMM/IPXserver/Load", ReplyAction = "IMM/IPXserver/Out/Load")]
        Task<System.IO.Stream> LoadAsync(object id, short revision, string url);

        [OperationContract(Action = "IMM/IPXserver/LoadBatch", ReplyAction = "IMM/IPXserver/Out/LoadBatch")]
        Task<System.IO.Stream> LoadBatchAsync(System.Collections.Generic.List<ContentRefMsg> docrefs);

        [OperationContract(Action = "IMM/IPXserver/GetThumbnail", ReplyAction = "IMM/IPXserver/Out/GetThumbnail")]
        Task<System.Tuple<short, byte[]>> GetThumbnailAsync(object id, short revision);

        [OperationContract(Action = "IMM/IPXserver/Query", ReplyAction = "IMM/IPXserver/Out/Query")]
        Task<PXTableData> QueryAsync(QueryMsg data);

        [OperationContract(Action = "IMM/IPXserver/QueryOne", ReplyAction = "IMM/IPXserver/Out/QueryOne")]
        Task<Object> QueryOneAsync(QueryData data);

        [OperationContract(Action = "IMM/IPXserver/QueryList", ReplyAction = "IMM/IPXserver/Out/QueryList")]
        Task<List<Object>> QueryListAsync(QueryData data);

        [OperationContract(Action = "IMM/IPXserver/Do", ReplyAction = "IMM/IPXserver/Out/Do")]
        Task<(ERes result, byte[] payload)> DoAsync(EDo op, byte[] data);
    }

    /// <summary>
    /// SessionMode.Required makes WCF refuse bindings without sessions, which a duplex contract
    /// with IPXCallback also needs; the Namespace and Action strings must match on client and
    /// server.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace = "IMM", SessionMode = SessionMode.Required, CallbackContract = typeof(IPXCallback))]
    public interface IPXService
    {
        /// <summary>
        /// Returns ERes, unlike IService.Ping, which returns void; the two interfaces are
        /// unrelated, so a class implementing both must implement one Ping explicitly.
        /// </summary>
        [OperationContract(Action = "IMM/IPXserver/Ping", ReplyAction = "IMM/IPXserver/Out/Ping")]
        ERes Ping();

        [OperationContract(Action = "IMM/IPXserver/IsRunning", ReplyAction = "IMM/IPXserver/Out/IsRunning")]
        bool IsRunning();

        [OperationContract(Action = "IMM/IPXserver/Load", ReplyAction = "IMM/IPXserver/Out/Load")]
        System.IO.Stream Load(object id, short revision, string url);

        [OperationContract(Action = "IMM/IPXserver/LoadBatch", ReplyAction = "IMM/IPXserver/Out/LoadBatch")]
        System.IO.Stream LoadBatch(System.Collections.Generic.List<ContentRefMsg> docrefs);

        /// <summary>
        /// One-way: the caller gets no reply and no fault back from Save, and the operation must
        /// return void; SetThumbnail and FireEvent work the same way.
        /// </summary>
        [OperationContract(Action = "IMM/IPXserver/Save", IsOneWay = true)]
        void Save(ContentMsg content);

        [OperationContract(Action = "IMM/IPXserver/GetThumbnail", ReplyAction = "IMM/IPXserver/Out/GetThumbnail")]
        Tuple<short, byte[]> GetThumbnail(object id, short revision);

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

        /// <summary>
        /// Object results go through DataContract serialization, so the runtime type of the value
        /// must be known to the serializer or writing the reply fails; QueryList has the same need
        /// for each list element.
        /// </summary>
        [OperationContract(Action = "IMM/IPXserver/QueryOne", ReplyAction = "IMM/IPXserver/Out/QueryOne")]
        Object QueryOne(QueryData data);

        [OperationContract(Action = "IMM/IPXserver/QueryList", ReplyAction = "IMM/IPXserver/Out/QueryList")]
        List<Object> QueryList(QueryData data);

        /// <summary>
        /// Although void, this operation is two-way because it has a ReplyAction, so the caller
        /// waits for the server to finish and receives any fault.
        /// </summary>
        [OperationContract(Action = "IMM/IPXserver/ResetDatabase", ReplyAction = "IMM/IPXserver/Out/ResetDatabase")]
        void ResetDatabase(bool dropExisting);

        /// <summary>
        /// Register for specified event(s) to be forwarded to this client via "OnEvent"
        /// </summary>
        /// <param name="filter">flags field with bits corresponding to EventID</param>
        [OperationContract(Action = "IMM/IPXserver/WatchEvent", ReplyAction = "IMM/IPXserver/Out/WatchEvent")]
        void WatchEvent(EventFilter filter);

        /// <summary>
        /// Unregister matching event watchers of the change in EventID types
        /// </summary>
        /// <param name="filter">flags field with bits corresponding to EventID</param>
        [OperationContract(Action = "IMM/IPXserver/UnwatchEvent", ReplyAction = "IMM/IPXserver/Out/UnwatchEvent")]
        void UnwatchEvent(EventFilter filter);

        /// <summary>
        /// Used by clients to forward Event messages 
        /// </summary>
        /// <param name="data"></param>
        [OperationContract(Action = "IMM/IPXserver/FireEvent", IsOneWay = true)]
        void FireEvent(EventData data);

        /// <summary>
        /// Returns the value for 'key' from 'section' of the server configuration, if it exists. 
        /// </summary>
        /// <param name="section">Case insensitive section name</param>
        /// <param name="key">Case insensitive key name within the given section</param>
        /// <returns></returns>
        [OperationContract(Action = "IMM/IPXserver/GetINIValue", ReplyAction = "IMM/IPXserver/Out/GetINIValue")]
        string GetINIValue(string section, string key);

        [OperationContract(Action = "IMM/IPXserver/Do", ReplyAction = "IMM/IPXserver/Out/Do")]
        (ERes result, byte[] payload) Do(EDo op, byte[] data = null);

    }
    #endregion interfaces

    #region transport enums
    /// <summary>
    /// Values 0 to 4 are the stages in order (Import, Bend, Cut, Nest, MiscQ) and LastAction is 5;
    /// the window and control commands start at 1001, and Nothing is -1.
    /// </summary>
    public enum EWork
    {
        Nothing = -1,

        Import,
        Bend,
        Cut,
        Nest,
        MiscQ,
        LastAction,

        Shutdown = 1001,
        ShowWindow,
        HideWindow,
        QueryWork,
        TestIPC,
        /// <summary>
        /// GenCuttingPath is set by hand to 10, between LastAction (5) and Shutdown (1001), outside
        /// the run of stages.
        /// </summary>
        GenCuttingPath = 10,

        // The engine's names for the same kinds: its dispatcher chains a stage to Action + 1 and
        // takes everything after Stop as a control message.
        Nil = Nothing,
        /// <summary>
        /// Each alias takes its target's value, so APToolPart and Convert are both 0 and Stop is
        /// LastAction (5).
        /// </summary>
        Convert = Import,
        Optimize = Bend,
        CostRollup = Cut,
        Breps = MiscQ,
        APToolPart = Import,
        APToolTooling = Bend,
        Cutting = Cut,
        APNesting = Nest,
        APMisc = MiscQ,
        Stop = LastAction,
        ShutDown = Shutdown,
        Show = ShowWindow,
        WindowShow = ShowWindow,
        Hide = HideWindow,
        WindowHide = HideWindow,
        Query = QueryWork,
        Custom = TestIPC,
    }

    public enum EWorkResult
    {
        OK,
        InternalError,
        Done = OK,
        /// <summary>
        /// Follows Done (0), so ParseFailed is 1, the same value as InternalError and Failed; the
        /// three cannot be told apart by value.
        /// </summary>
        ParseFailed,
        Success = OK,
        Failed = InternalError,
    }

    /// <summary>
    /// Values count up from GetManifest (1) to RestoreTestBackup (11); Reflect is set apart at
    /// -999.
    /// </summary>
    [DataContract]
    public enum EDo
    {
        [EnumMember] Reflect = -999,

        [EnumMember] GetManifest = 1,
        [EnumMember] DownloadUpdates,
        [EnumMember] BeginSession,
        [EnumMember] EndSession,
        [EnumMember] GetSeats,
        [EnumMember] GetFeatures,

        [EnumMember] ClearCaches,

        // lease mgr ops
        [EnumMember] AcquireTaskLock,
        [EnumMember] CheckTaskLock,
        [EnumMember] GetTimestamp,

        // db 'tools' ops
        [EnumMember] RestoreTestBackup,
        /// <summary>
        /// These aliases reuse 3, 8, 9 and 10, the values of BeginSession, AcquireTaskLock,
        /// CheckTaskLock and GetTimestamp.
        /// </summary>
        [EnumMember] AppSignOn = BeginSession,
        [EnumMember] TaskGet = AcquireTaskLock,
        [EnumMember] TaskCheck = CheckTaskLock,
        [EnumMember] TimeGetStamp = GetTimestamp,
        /// <summary>
        /// Restarts at 100, so GetInstalledApps is 101 and RestoreDB 102.
        /// </summary>
        [EnumMember] GetAllowedMachines = 100,
        [EnumMember] GetInstalledApps,
        [EnumMember] RestoreDB,

    }

    /// <summary>
    /// Byte-sized, so each command fits in one byte; after None (0) the commands run 1 to 5,
    /// Version to Login.
    /// </summary>
    internal enum EPipeCmd : byte
    {
        None = 0,

        Version = 1,
        IsReady,
        AgentDo,
        AgentPost,
        Login,
    }

    internal enum EPipeResult : byte
    {
        OK = 0, // must be 0
        Error,
        False,
        NoConnection,
    }
    #endregion transport enums

    public enum Protocol
    {
        Any = 0,
        Pipe,
        Tcp
    }

    #region remote API enums

    /// <summary>
    /// Marked DataContract, so values cross the service boundary by member name, and only members
    /// carrying EnumMember belong to the contract.
    /// </summary>
    [DataContract] 
    public enum ERes
    {
        [EnumMember] Unknown = -1,	        // never seen as server response

        // Successful return codes start here...
        [EnumMember] OK = 0,		        // request success
        [EnumMember] False = 1,		        // request declined or refused. No error description

        [EnumMember] SerialExpired,		// = 2,
        [EnumMember] IDExpired,		    // = 3,

        /// <summary>
        /// Implicit numbering continues after IDExpired (3): SignatureChanged is 4 and each
        /// following member adds one, up to LicenseLeaseExpired at 27.
        /// </summary>
        [EnumMember] SignatureChanged,
        [EnumMember] UnsupportedDBVersion,

        [EnumMember] UsedSerialNo,

        [EnumMember] InvalidOrDamagedData,

        [EnumMember] UnsupportedProductVersion,

        [EnumMember] ConnectionError,
        [EnumMember] CommunicationError,
        [EnumMember] SessionError,

        [EnumMember] InvalidProductName,
        [EnumMember] InvalidSerial,	
        [EnumMember] InvalidUserDetails,
        [EnumMember] LibraryNotInitialized,
        [EnumMember] MissingLicenseFile,
        [EnumMember] InvalidLicenseOperation,
        [EnumMember] ActivationError,
        [EnumMember] AuthorizationError,
        [EnumMember] UnsupportedClientVersion,
        [EnumMember] IncorrectLicenseType,
        [EnumMember] ActivationRequestExpired,

        [EnumMember] SystemClockRegressed,
        [EnumMember] InvalidLicenseLease,
        [EnumMember] LicenseUpdated,
        [EnumMember] SerialDeactivated,
        [EnumMember] LicenseLeaseExpired,

        // Error codes - values start at 10,000
        [EnumMember] Fail = 10000,
        [EnumMember] InvalidArgs,
        [EnumMember] UnsupportedOp,
        [EnumMember] UnknownError,
        [EnumMember] LicenseNotAvailableOrExpired,
        [EnumMember] InvalidTaskId,
        [EnumMember] TaskLockInUse,
        [EnumMember] Ok = OK,
        [EnumMember] Success = OK,
        /// <summary>
        /// Set by hand to 1000, so NotConnected, Cut, Need_Network and Need_Single_App are 1000 to
        /// 1003, between the implicit codes (up to 27) and Fail (10000).
        /// </summary>
        [EnumMember] NotConnected = 1000,
        [EnumMember] Cut,
        [EnumMember] Need_Network,
        [EnumMember] Need_Single_App,
    }
    #endregion remote API enums

    #region channel API enums
    /// <summary>
    /// Values run 1 to 8 in order; the aliases reuse 2, 6 and 8, File starts a second run at 100
    /// and the production events a third at 200.
    /// </summary>
    [DataContract]
    public enum EventID
    {
        [EnumMember] ConfigChanged = 1,
        [EnumMember] TableChanged,
        [EnumMember] StateChanged,
        [EnumMember] TaskSubmitted,
        [EnumMember] WatchSettingsChanged,
        [EnumMember] DBReset, 
        [EnumMember] ServerMsg,
        [EnumMember] MachineQueueChanged,
        [EnumMember] DataChanged = TableChanged,
        [EnumMember] DataReset = DBReset,
        [EnumMember] MachineQ = MachineQueueChanged,
        [EnumMember] Works = MachineQueueChanged,
        [EnumMember] File = 100,
        [EnumMember] Refreshed,
        [EnumMember] FolderConfigChanged,
        // Events of the production clients (bend and cut program lists).
        [EnumMember] ToBendSetups = 200, [EnumMember] UpdateWorkState, [EnumMember] UpdateQtyComplete,
        [EnumMember] DownloadParts, [EnumMember] UpdateDocumentState,
    }

    [DataContract]
    public enum EventOp
    {
        /// <summary>
        /// The same bit means different things by event kind: 1 is Created for TableChanged,
        /// StateEntred for StateChanged and InfoMsg for ServerMsg, so an EventOp is read together
        /// with its EventID.
        /// </summary>
        [EnumMember] None = 0,
        
        // table events
        [EnumMember] Created = 1 << 0,  // Used by TableChanged events
        [EnumMember] Deleted = 1 << 1,  // Used by TableChanged events
        [EnumMember] Updated = 1 << 2,  // Used by TableChanged events

        // state change events
        [EnumMember] StateEntred = 1 << 0,
        [EnumMember] StateExited = 1 << 1,

        // server msg events
        [EnumMember] InfoMsg = 1 << 0,
        [EnumMember] WarningMsg = 1 << 1,
        /// <summary>
        /// ErrorMsg and DBChanged both equal 3, the Info and Warning bits together.
        /// </summary>
        [EnumMember] ErrorMsg = 1 << 0 | 1 << 1,
        [EnumMember] DBChanged = 1 << 0 | 1 << 1,

        // multi events
        [EnumMember] ObjChanged = 1 << 1|1<<2,
        [EnumMember] ConfigReset = 1 << 0 | 1 << 1 | 1 << 2,
        [EnumMember] Create = Created,
        [EnumMember] Delete = Deleted,
        [EnumMember] Update = Updated,
        [EnumMember] Edited = Updated,
        [EnumMember] Reset = ConfigReset,
        /// <summary>
        /// Ready (8) through Thumbnail (512) each take the next higher bit; the aliases between
        /// them reuse Created and Updated.
        /// </summary>
        [EnumMember] Ready = 1 << 3,
        [EnumMember] Ping = 1 << 4,
        [EnumMember] Group = 1 << 5,
        [EnumMember] UpdateMaster = 1 << 6,
        [EnumMember] ASM_Nested = 1 << 7,
        [EnumMember] Add = Created,
        [EnumMember] Modify = Updated,
        [EnumMember] Modified = Updated,
        [EnumMember] Edit = Updated,
        [EnumMember] OnComplete = 1 << 8,
        [EnumMember] Insert = Created,
        [EnumMember] Thumbnail = 1 << 9,
        /// <summary>
        /// Refresh (513) is Thumbnail plus Created; it and Changed (6) carry no EnumMember, so
        /// DataContract serialization does not use their names.
        /// </summary>
        Refresh = 513, Changed = ObjChanged,
    }
    #endregion channel API enums
}
