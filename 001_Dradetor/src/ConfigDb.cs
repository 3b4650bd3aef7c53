using System;
using System.Collections;
using System.Linq;

namespace Dradetor;

/// <summary>
/// This class helps to work with the loc and db items, it's for static types only.
/// Use this class when you need to read or write either catalog file in System/.
/// </summary>
/// <typeparam name="ItemDb">Type of the catalog file item.</typeparam>
public class ConfigDb<ItemDb> where ItemDb : class, new()
{
  DateTime? mTSUpdate;
  ItemDb? mDb;
  int mManifestRevision;
  bool mSyncRepo = true;

  readonly EFactoryData mCfg;
  readonly string mUrl;
  readonly string mTarget;
  readonly bool mCurlFile = true;

  /// <summary>
  /// Creates a new ConfigDb instance, ItemDb can be any class.
  /// </summary>
  /// <param name="data">Factory data to initialy read and save this DB.</param>
  /// <param name="txtfile">When true, `.curl` is used, otherwise `.px`.</param>
  public ConfigDb(EFactoryData data, bool txtfile = true)
  {
    mCfg = data;
    mCurlFile = txtfile;
    var u = txtfile ? "curl" : "px";
    // For example Users with txtfile gives "home:system/users.curl" and target
    // "system/users.curl".
    mUrl = ($"home:System/{data}.{u}").ToLower();
    mTarget = mUrl.Replace("home:","");
  }

  public ItemDb DB => Load();
  public DateTime? TS => mTSUpdate;

  public event Action? ItemsLoaded;

  /// <summary>
  /// Save asyncronously the object.
  /// </summary>
  public void Save(bool sync = true)
  {
    try
    {
      // Cancelling first keeps at most one pending save queued.
      Act.Cancel(DoSave);
      mSyncRepo = sync;
      if (Act.TrySafeWrite(DoSave, mTarget))
        return;

      // If the write lock is busy, the save is retried every 100 ms with no practical limit.
      Act.Delay(DoSave, 100, int.MaxValue,true);
    }
    finally
    {
      // The caller's sync choice lasts only while Save runs; a delayed save that runs later sees
      // true again.
      mSyncRepo = true;
    }
  }

  /// <summary>
  /// Checks the working copy of the target file, and marks the object for reload if the file changed.
  /// </summary>
  public bool SyncLocal()
  {
    bool refresh = false; // Flag to determine if we need to refresh the local file from working copy
    if (!Config.SyncLocal())
      Config.CheckWorkingCopy(mTarget, ref mManifestRevision);

    // Any change in file time, or a first check, drops the cached object so the next access
    // rereads it.
    if (PX.GetTime(mUrl) is { } ts && (mTSUpdate == null || ts != mTSUpdate))
    {
      mDb = null;
      refresh = true;
    }

    // For ItemDb of object the cached value is the URL string itself, never file contents.
    if (mDb == null && typeof(ItemDb) == typeof(object))
    {
      mTSUpdate = PX.GetTime(mUrl);
      mDb = mUrl as ItemDb;
    }

    return refresh;
  }

  /// <summary>
  /// This causes the object to be loaded again from source.
  /// </summary>
  public void Reload() => mDb = null;

  private ItemDb Load()
  {
    SyncLocal();

    if (mDb == null)
      Act.TrySafeRead(DoLoad, mTarget);
    return mDb!;
  }

  private void DoLoad()
  {
    var stream = PX.OpenRead(mUrl);
    // A missing file gets one retry after the working copy is refreshed from the manifest.
    if (stream == null && Config.CheckWorkingCopy(mTarget, ref mManifestRevision))
      stream = PX.OpenRead(mUrl);
    if (stream != null)
    {
      using (stream)
        mDb = mCurlFile ? (ItemDb)AuCurl.Load(stream) : (ItemDb)AuStream.Load(stream);
      mTSUpdate = PX.GetTime(mUrl);
    }

    // A missing or unreadable file yields an empty ItemDb, and linked records are read only for a
    // loaded catalog.
    if (mDb == null)
      mDb = new ItemDb();
    else LoadEntities();

    ItemsLoaded?.Fire();
    return;

    void LoadEntities()
    {
      var dbType = AuType.Get(mDb.GetType());
      if (dbType == null) return;

      foreach (var fd in dbType.AllFields)
      {
        if (fd.MType.GetVectorElementType() is not { } etype) continue;

        var et = AuType.Get(etype);
        if (et?.Table == null || !ObjectExtenstions.IsEnumerable<IList>(fd.GetValue(mDb), out var items)) continue;

        Dradetor.DB.ReadItems(et, [..items.Cast<IEntity>()]);
      }
    }
  }

  void DoSave()
  {
    try
    {
      ((Enum)mCfg).AssertPermissions();
    }
    catch
    {
      // A refused save reloads from file, dropping unsaved in-memory edits before the exception
      // propagates.
      DoLoad();
      throw;
    }

    if (mDb == null)
      DoLoad();

    mDb ??= new ItemDb();

    bool updatets = false;
    // Linked records go to the database before the file is written, so a failing database save
    // leaves the file unchanged.
    SaveEntities();

    using (var s = PX.OpenWrite(mUrl))
    {
      if (mCurlFile)
        AuCurl.Save(mDb, s);
      else AuStream.Save(mDb, s);
    }

    if (mSyncRepo)
    {
      if (updatets)
       Config.UpdateRV(mTarget);
      Config.Save(mTarget);
    }

    // Recording the new file time keeps the next SyncLocal from discarding the object just saved.
    mTSUpdate = PX.GetTime(mUrl);
    return;

    void SaveEntities()
    {
      var dbType = AuType.Get(mDb!.GetType());
      if (dbType == null) return;

      foreach (var fd in dbType.AllFields)
      {
        if (fd.MType.GetVectorElementType() is not { } etype)
          continue;

        var et = AuType.Get(etype);
        if (et == null || et.Table == null ||
            !ObjectExtenstions.IsEnumerable<IList>(fd.GetValue(mDb), out var items))
          continue;

        // A revision update is requested when any saved entity type has DB-only fields, but only
        // when syncing.
        updatets |= et.AllFields.Any(x => x.Tag.HasFlag(EFieldTag.DBOnly));
        for (int i = 0; i < items.Count; i++)
          Dradetor.DB.Save((IEntity)items[i]!);
      }
    }
  }
}
