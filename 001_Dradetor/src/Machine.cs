/*
 * Machine holds a configured machine's id, name, process, technology, flags and optional extra
 * data, loaded from and saved to a static config database exposed through All. Static lookups such
 * as Get, GetOrDefault and Available search that list. Setters that change visible state call
 * PFire, which notifies handlers registered with PWatch. NCMachine adds tool program names and
 * argument dictionaries kept in the shared mExtra dictionary, and it fires only when a value
 * actually changes.
 */
namespace Dradetor;

/// <summary>Machine records</summary>
public class Machine : Bag, ISheafSite, INotifyPropChanged
{
    /// <summary>Demo machine IDs</summary>
    public static readonly List<int> DemoIDs = new (){ 120057, 120076, 110002, 8301, 2265, 1709 };

    /// <summary>Kernel config file connection</summary>
    private static readonly ConfigDb<Machines> Cfg = new (EFactoryData.Machine, true);

    /// <summary>
    /// Each value is a distinct bit so several can be combined in Flags and tested or toggled
    /// individually.
    /// </summary>
    [Flags]
    public enum EFlag : ulong
    {
        None = 0,
        /// <summary>On send, use "helper" finisher (vs "user"); it is local, not  a skynet dependant</summary>
        RunCutFinisher = 1,
        /// <summary>For NC mx files, write one part to nc file on send</summary>
        SaveSinglePartNC = 2,
        /// <summary>For NC mx files, change SubProgramNo with each send/sync</summary>
        TrackSubProgramNo = 4
    }
    
    #region Raw Data

    public int ID;
    public string Brand;
    public string Name;
    public EProcess Process;
    public ETech Tech;
    private string? mIcon;

    protected EFlag Flags;
    /// <summary>
    /// Keyed per-property data, null until NCMachine.SetExtra first creates it.
    /// </summary>
    protected Dictionary<EProp, object>? mExtra;

    #endregion

    #region Constructors

    internal Machine() {}

    public Machine(string name, EProcess proc) =>
        (Name, Process) = (name, proc);

    #endregion
    #region Properties
    
    public string? Icon
    {
        get => mIcon;
        set => mIcon = value;
    }

    /// <summary>
    /// A machine is available only when it is enabled and the license check also allows it.
    /// </summary>
    public virtual bool IsAvailable => IsEnabled && Lic.IsAllowed(this);

    private bool mEnabled = true;
    public bool IsEnabled
    {
        get => mEnabled;
        set
        {
            // Unchanged values fire nothing; both notifications are raised because IsAvailable
            // depends on IsEnabled.
            if (value == mEnabled) return;
            mEnabled = value;
            PFire(EProp.IsEnabled);
            PFire(EProp.IsAvilable);
        }
    }

    /// <summary>
    /// IDs 1401..99999 on a CutMachine count as MCAM; PageRef.GetPages uses this to choose
    /// file-based pages over the FX book.
    /// </summary>
    public bool IsMCAM => ID > 1400 && ID <= 99999 && this is CutMachine;

    public string TechDesc
    {
        get
        {
            var tech = Tech;
            // A combined value containing Waterjet is described as Waterjet alone, dropping the
            // other bits.
            if (tech.HasFlag(ETech.Waterjet)) tech = ETech.Waterjet;
            return tech.XL();
        }
    }

    #endregion

    #region Flags

    public bool GetFlag(EFlag flag) => Flags.HasFlag(flag);

    public void SetFlag(EFlag flag, bool value = true)
    {
        var curr = Flags;
        // For example, with Flags = 1, SetFlag(TrackSubProgramNo) gives 5, and
        // SetFlag(RunCutFinisher, false) then gives 4.
        if (value) curr |= flag;
        else curr &= ~flag;
        Flags = curr;
    }

    #endregion
    
    #region Extra
    
    /// <summary>Optional machine-specific data for subclass</summary>
    protected Dictionary<EProp,object>? Extra { get => mExtra; set => mExtra = value; }
    
    #endregion

    public static IEnumerable<Machine> Available => All.Where(m => m.IsAvailable);
    /// <summary>
    /// Falls back to the first machine of type T when the id is unknown or of another type; the
    /// result can still be null.
    /// </summary>
    public static T? GetOrDefault<T>(int idMC) where T: Machine =>
        Get(idMC) as T ?? All.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Non-positive ids return null without searching.
    /// </summary>
    public static Machine? Get(int idMC) =>
        idMC <= 0 ? null : All.FirstOrDefault(x => x.ID == idMC);

    public static Machine? Get(string name) => 
        All.FirstOrDefault(a => a.Name == name);
    
    public override string ToString() => Name;

    /// <summary>
    /// Stores an empty list on the config DB when it has none, so callers get a list.
    /// </summary>
    public static List<Machine> All => Cfg.DB.All ??= new List<Machine>();

    /// <summary>Load from file</summary>
    internal static void Reload() => Cfg.Reload();

    public static void SaveAll() => Cfg.Save(true);

    #region INotify

    /// <summary>Property change notifications</summary>
    private event PropChangedHandler? PropChanged;

    /// <summary>Watch for property changes</summary>
    public void PWatch(PropChangedHandler handler, string file = "", int line = 0) => 
        PropChanged += handler;

    /// <summary>Stop watching for property changes</summary>
    public void PUnwatch(PropChangedHandler handler) => PropChanged -= handler;
    
    /// <summary>Fire property change notification</summary>
    public void PFire(EProp prop) => PropChanged.Fire(this, prop);

    #endregion
    
    private string? mOutPath;

    /// <summary>Current default output folder</summary>
    public string? OutPath
    {
        get => mOutPath;
        // Unlike the other setters, this one fires even when the value is unchanged.
        set
        {
            mOutPath = value;
            PFire(EProp.OutPath);
        }
    }

    /// <summary>
    /// Each access builds a new MachineSettings wrapper around this machine.
    /// </summary>
    public MachineSettings Settings => new (this);

    #region ISH

    public string SHName => "MachineSettings";

    private Dictionary<SH, object>? mSHDict;
    public Dictionary<SH, object>? SHDict { get => mSHDict; set => mSHDict = value; }
    /// <summary>
    /// Machines have no parent site.
    /// </summary>
    public ISheafSite? SHParent => default;

    #endregion
}

public class NCMachine : Machine
{
    #region Raw Data

    /// <summary>
    /// The id constructor sets MachineID equal to ID.
    /// </summary>
    public int MachineID;
    public byte StatusBit = 255;
    private string? mAutoTooler;
    private string? mCodeFinisher;
    private string? mCodeSender;
    private string? mNCExtension;

    public string[]? Materials;
    private string? _TempPath;

    #endregion

    #region Constructors

    public NCMachine(){}
    public NCMachine(int id, string name, EProcess proc) : base(name, proc) =>
        ID = MachineID = id;
    
    #endregion
    #region Properties

    /// <summary>for path-based autotools, nesting, puncturing, etc</summary>
    public string? AutoTooler
    {
        get => mAutoTooler;
        set
        {
            if (mAutoTooler == value) return;
            mAutoTooler = value;
            PFire(EProp.AutoTooler);
        }
    }

    /// <summary>final send to machine, invict.exe, dstv_sender.exe</summary>
    public string? CodeFinisher
    {
        get => mCodeFinisher;
        set
        {
            if (mCodeFinisher == value) return;
            mCodeFinisher = value;
            PFire(EProp.CodeFinisher);
        }
    }

    /// <summary>Automatic "filesender" for sync'ed machines</summary>
    public string? CodeSender
    {
        get => mCodeSender;
        set
        {
            if (mCodeSender == value) return;
            mCodeSender = value;
            PFire(EProp.CodeSender);
        }
    }

    /// <summary>for path-based autotools params</summary>
    public Dictionary<string, object>? ATArgs { get => GetExtra(EProp.ATArgs); set => SetExtra(EProp.ATArgs, value); }
    /// <summary>for finisher/faucet self-exe</summary>
    public Dictionary<string, object>? CFArgs { get => GetExtra(EProp.CFArgs); set => SetExtra(EProp.CFArgs, value); }
    /// <summary>for filesenders/puncturing self-exe</summary>
    public Dictionary<string, object>? CSArgs { get => GetExtra(EProp.CSArgs); set => SetExtra(EProp.CSArgs, value); }

    private Dictionary<string, object>? GetExtra(EProp prop)
    {
        Dictionary<string, object>? dict = null;
        // A missing key or missing dictionary leaves dict null.
        mExtra?.TryGet(prop, out dict);
        return dict;
    }

    private void SetExtra(EProp prop, Dictionary<string, object>? dict)
    {
        // diff stays true, so the value is stored and fired, when there is no extra dictionary, no
        // previous value, or either side is null.
        bool diff = true;
        if (mExtra == null) mExtra = new Dictionary<EProp, object>();
        else if (mExtra.TryGet(prop, out Dictionary<string, object>? val) && dict != null && val != null)
        {
            // Contents are compared as sorted "key=value" CSV, case-insensitively, so {a=1,b=2}
            // equals {b=2,a=1} and nothing fires.
            var oStr = val.Select(x => $"{x.Key}={x.Value}").OrderBy(x => x).ToCSV(",", "\"");
            var nStr = dict.Select(x => $"{x.Key}={x.Value}").OrderBy(x => x).ToCSV(",", "\"");
            diff = !oStr.EqualsIC(nStr);
        }
        if (diff)
        {
            mExtra[prop] = dict;
            PFire(prop);
        }
    }

    /// <summary>The nc "filetype" for proper filing</summary>
    public string? NCExtension
    {
        get => mNCExtension;
        set
        {
            if (mNCExtension == value) return;
            mNCExtension = value;
            PFire(EProp.NCExtension);
        }
    }

    /// <summary>
    /// The mask is two bits at position StatusBit*2; for example, StatusBit 3 gives 3L &lt;&lt; 6 =
    /// 192.
    /// </summary>
    public long StatusMask => 3L << (StatusBit << 1);

    public string TempPath { get => _TempPath!; set => _TempPath = value; }
    
    #endregion
}
