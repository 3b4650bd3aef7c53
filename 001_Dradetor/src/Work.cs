/*
 * Two table-mapped records of production work. Work is a live task that can hold subtasks: setting
 * TSStart or TSLast copies the stamp down the tree, and SetState first moves the database row from
 * an expected state and, only if that succeeds, updates itself and repeats on each subtask.
 * WorkLog carries the same columns as a plain record without subtasks or settings; its parent link
 * points to another WorkLog and its batch link to Work.
 */
using System;
using System.Collections.Generic;

namespace Dradetor {
  [Table( P.Work )]
  public partial class Work : IWorkItem, IEntity, ISyncable {
    Id        mID;
    P         mProfileID;
    EProcess  mProcess;
    Id        mParentID;
    Id        mBatchID;
    Id        mItemID;
    Id        mJobItem;
    int       mTodo;
    int       mTotal;
    int       mRejected;
    int       mMachineID;
    Id        mStationID;
    Id        mOperatorID;
    long      mTSCreated;
    long      mTSStart;
    long      mTSLast;
    Id        mAuthor;
    [AuDefault( S.None )] S mStateID;
    [AuDefault( E.None )] E mErrorCode;
    int       mLoadTime;
    int       mRunTime;
    int       mUnloadTime;
    int       mAttempts;
    /// <summary>
    /// Subtasks start as an empty list, so the propagating setters and SetState do not meet null
    /// unless the private setter assigns it.
    /// </summary>
    List<Work> mSubTasks = new List<Work>();

    Id         mSettingsID;
    Settings   mSettings;
    /// <summary>
    /// Holds the WriteTime of the linked settings row and is refreshed on every Settings
    /// assignment.
    /// </summary>
    WriteTime? _TSSettings;
    ulong      mRV;
    Guid       mUID;
    /// <summary>
    /// New records default to the Part item type.
    /// </summary>
    P          mItemType = P.Part;

    public Work()
    {
      // The profile is looked up for the runtime type rather than for Work itself, so derived
      // types get whatever profile AuType reports for them.
      ProfileID = AuType.Get( GetType() ).Table.Profile;
    }

    [Column( ECol.ID )]
    public Id ID
    { get => mID; set => mID = value; }

    [Column( ECol.SetOnCreate ), Profile]
    public P ProfileID
    { get => mProfileID; set => mProfileID = value; }

    public EProcess Process
    { get => mProcess; set => mProcess = value; }

    [Column( ECol.FK, Link = typeof( Work ) )]
    public Id ParentID
    { get => mParentID; set => mParentID = value; }

    [Column( ECol.FK, Link = typeof( Work ) )]
    public Id BatchID
    { get => mBatchID; set => mBatchID = value; }

    public Id ItemID
    { get => mItemID; set => mItemID = value; }

    public P ItemType
    { get => mItemType; set => mItemType = value; }

    public Id JobItem
    { get => mJobItem; set => mJobItem = value; }

    public int Todo
    { get => mTodo; set => mTodo = value; }

    public int Total
    { get => mTotal; set => mTotal = value; }

    public int Rejected
    { get => mRejected; set => mRejected = value; }

    public int MachineID
    { get => mMachineID; set => mMachineID = value; }

    public Id StationID
    { get => mStationID; set => mStationID = value; }

    public Id OperatorID
    { get => mOperatorID; set => mOperatorID = value; }

    [TStamp]
    public long TSCreated
    { get => mTSCreated; set => mTSCreated = value; }

    [Nom( Str.Modified ), TStamp]
    public long TSStart
    {
      get => mTSStart;
      set
      {
        // The equality check stops the walk early: a subtask already holding the value is not
        // revisited, and neither are its descendants.
        if( value == mTSStart )
          return;
        mTSStart = value;
        SubTasks.ForEach( x => x.TSStart = value );
      }
    }

    [Nom( Str.Modified ), TStamp]
    public long TSLast
    {
      get => mTSLast;
      set
      {
        if( mTSLast == value )
          return;
        mTSLast = value;
        SubTasks.ForEach( x => x.TSLast = value );
      }
    }

    [Column( ECol.Required ), Nom( Str.Author ), User]
    public Id Author
    { get => mAuthor; set => mAuthor = value; }

    [Nom( Str.State )]
    public S StateID { get => mStateID; set => mStateID = value; }

    [Nom( Str.ErrorDescription )]
    public E ErrorCode { get => mErrorCode; set => mErrorCode = value; }

    [Duration]
    public int LoadTime
    { get => mLoadTime; set => mLoadTime = value; }

    [Duration]
    public int RunTime
    { get => mRunTime; set => mRunTime = value; }

    [Duration]
    public int UnloadTime
    { get => mUnloadTime; set => mUnloadTime = value; }

    public int Attempts
    { get => mAttempts; set => mAttempts = value; }

    public Id SettingsID
    { get => mSettingsID; set => mSettingsID = value; }

    [Column( ECol.Descendant, Link = typeof( Settings ), LinkType = ERelation.OneOne )]
    public Settings Settings
    {
      get => mSettings;
      set
      {
        // Only an assignment of null deletes the previous settings row; assigning a different
        // object leaves the old row in place.
        if( value == null && mSettings != null )
          DB.Delete( mSettings );
        mSettings = value;
        // A null value leaves SettingsID at its default, and WriteTime is then looked up for that
        // default ID.
        mSettingsID = mSettings?.ID ?? default;
        _TSSettings = WriteTime.Get( mSettingsID );
      }
    }

    [Column( ECol.RowVersion )]
    public ulong RV { get => mRV; set => mRV = value; }

    [Column( ECol.UID | ECol.SetOnCreate )]
    public Guid UID { get => mUID; set => mUID = value; }

    public List<Work> SubTasks
    { get => mSubTasks; private set => mSubTasks = value; }

    public bool CanApplyTransition( TArgs args ) => false;
    public void SetFlag( EFlag flags, bool value ) { }

    public bool SetState( S to, E error, S from = S.QQ )
    {
      // QQ as the default means "expect the current StateID". For example, a parent in Running
      // calling SetState(Done, error) moves its own row from Running to Done, then calls each
      // subtask with from set to Running, so a subtask whose row holds another state stays
      // unchanged while the parent still returns true.
      if( from == S.QQ )
        from = StateID;
      // If the database row is not in the expected state, nothing changes in memory and false is
      // returned.
      if( !DB.SetStateFrom( ID, from, to, error, P.Work ) ) return false;
      ErrorCode = error;
      StateID = to;
      mSubTasks.ForEach( w => w.SetState( to, error, from ) );
      return true;
    }
  }

  [Table( P.WorkLog )]
  public class WorkLog : IEntity {
    Id         mID;
    P          mProfileID;
    EProcess   mProcess;
    Id         mParentID;
    Id         mBatchID;
    Id         mItemID;
    Id         mJobItem;
    int        mTodo;
    int        mTotal;
    int        mRejected;
    int        mMachineID;
    Id         mStationID;
    Id         mOperatorID;
    long       mTSCreated;
    long       mTSStart;
    long       mTSLast;
    Id         mAuthor;
    [AuDefault( S.None )] S mStateID;
    [AuDefault( E.None )] E mErrorCode;
    int        mLoadTime;
    int        mRunTime;
    int        mUnloadTime;
    ulong      mRV;
    Guid       mUID;
    P          mItemType = P.Part;

    public WorkLog()
    {
      ProfileID = AuType.Get( GetType() ).Table.Profile;
    }

    /// <summary>
    /// WorkLog marks its key with ECol.PK, where Work uses ECol.ID.
    /// </summary>
    [Column( ECol.PK )]
    public Id ID
    { get => mID; set => mID = value; }

    [Column( ECol.SetOnCreate ), Profile]
    public P ProfileID
    { get => mProfileID; set => mProfileID = value; }

    public EProcess Process
    { get => mProcess; set => mProcess = value; }

    [Column( ECol.FK, Link = typeof( WorkLog ) )]
    public Id ParentID
    { get => mParentID; set => mParentID = value; }

    [Column( ECol.FK, Link = typeof( Work ) )]
    public Id BatchID
    { get => mBatchID; set => mBatchID = value; }

    public Id ItemID
    { get => mItemID; set => mItemID = value; }

    public P ItemType
    { get => mItemType; set => mItemType = value; }

    public Id JobItem
    { get => mJobItem; set => mJobItem = value; }

    public int Todo
    { get => mTodo; set => mTodo = value; }

    public int Total
    { get => mTotal; set => mTotal = value; }

    public int Rejected
    { get => mRejected; set => mRejected = value; }

    /// <summary>
    /// The private setter means only WorkLog's own code can write MachineID.
    /// </summary>
    public int MachineID
    { get => mMachineID; private set => mMachineID = value; }

    public Id StationID
    { get => mStationID; set => mStationID = value; }

    public Id OperatorID
    { get => mOperatorID; set => mOperatorID = value; }

    [TStamp]
    public long TSCreated
    { get => mTSCreated; set => mTSCreated = value; }

    [Nom( Str.Modified ), TStamp]
    public long TSStart
    { get => mTSStart; set => mTSStart = value; }

    [Nom( Str.Modified ), TStamp]
    public long TSLast
    { get => mTSLast; set => mTSLast = value; }

    [Column( ECol.Required ), Nom( Str.Author ), User]
    public Id Author
    { get => mAuthor; set => mAuthor = value; }

    [Nom( Str.State )]
    public S StateID { get => mStateID; set => mStateID = value; }

    [Nom( Str.ErrorDescription )]
    public E ErrorCode { get => mErrorCode; set => mErrorCode = value; }

    [Duration]
    public int LoadTime
    { get => mLoadTime; set => mLoadTime = value; }

    [Duration]
    public int RunTime
    { get => mRunTime; set => mRunTime = value; }

    [Duration]
    public int UnloadTime
    { get => mUnloadTime; set => mUnloadTime = value; }

    [Column( ECol.RowVersion )]
    public ulong RV { get => mRV; set => mRV = value; }

    [Column( ECol.UID | ECol.SetOnCreate )]
    public Guid UID { get => mUID; set => mUID = value; }
  }
}
