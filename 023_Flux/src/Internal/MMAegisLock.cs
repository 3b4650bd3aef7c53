/*
 * Works out which features and machine IDs the program may use from the license lock, and holds
 * the state behind the license dialog. The MMAegisLock constructor picks a lock source, which is a
 * lock file under the machine data folder or a license server named in Notes.ini. It opens a
 * session and, if the lock is not valid, lets the user register through Hub.RunAegisDlg or Lib
 * before reading the lock again. It then takes feature slots into a bit mask and reads allowed
 * machine IDs from the lock's Features data, publishing itself through the static It and Notes.
 * AegisLockCB wraps the Lock, Product and source for the dialog and exposes the register, renew
 * and update actions.
 */
namespace Flux.Internal;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Locking.API;

internal class MMAegisLock
{
    /// <summary>
    /// Granted feature bits, returned by GetMask.
    /// </summary>
    EFeature mFeatures;
    /// <summary>
    /// Features listed as floating in the lock data, handed to the dialog by ShowLicense.
    /// </summary>
    EFeature mLinkedFeatures;        //floating licenses
    DateTime mLastDate = new DateTime(2099,12,31);
    internal Lock? L;
    internal Product P = new Product(500, "Flux");
    bool mValid;
    int[] mMacIDs;

    /// <summary>
    /// With tmmsdk set, no lock is touched: the SDK flavor and machine list {1000} are fixed, and
    /// Notes, Src and L stay unset.
    /// </summary>
    public MMAegisLock(bool tmmsdk = false)
    {
        It = this;
        if (tmmsdk)
        {
            mFeatures = EFeature.FLAVOR_SDK;
            mMacIDs = new int[] { 1000 };
            mValid = true;
            return;
        }

        // The SDK flavor may redirect this folder through FLUXSDK_DATA, but only when that
        // directory exists.
        var pd = "$PROGRAMDATA\\Lanmetec\\Flux".ExpandPath("");
        if (Permit.Flavor == EFlavor.SDK)
        {
            string? path = Environment.GetEnvironmentVariable("FLUXSDK_DATA");
            if (System.IO.Directory.Exists(path))
                pd = path;
        }
        var notes = Notes = new IniFile(Path.Combine(pd, "Recent", "Notes.ini"), "Basic");

        var ls = notes.GetS("LicenseServer");
        var sd = Path.Combine(pd, "System");
        var lic = Path.Combine(sd, "Flux.lock");
        //keep a copy of the lock data in machine data svsten folder known to permit all exe versions
        if (!lic.IsFile() && BA.GetLocalFile("Flux.lock").IsFile())
        {
            // The copy is made only when the system copy is missing, so an existing one is never
            // overwritten.
            System.IO.Directory.CreateDirectory(sd);
            File.Copy(BA.GetLocalFile("Flux.lock"), lic);
        }

        var src = (ILockSrc)new LockFile(lic);
        // A server named in Notes.ini replaces the lock file as the source.
        if (!ls.IsBlank())
            src = new LockUrl(ls, 0, LockUrl.EType.AE200);

        // The session must exist before any Lock is built, and it is reopened after the dialog in
        // case the source was changed.
        Lib.InitSession(Src = src);
        Lock.SessionExpired += Lock_SessionExpired;

        L = new Lock(P);

        // Inside the Flux SDK an invalid lock is kept as it is, without any prompt.
        if (!(mValid = Lib.IsOK(L)) && !FX.IsFluxSDK)
        {
            // A missing license leads to registration, while any other error only shows the
            // license UI.
            if (L.Status == ELockError.NOLICENSE)
            {
                System.IO.Directory.CreateDirectory(sd);

                if (Hub.RunAegisDlg != null)
                {
                    var lb = new AegisLockCB(P, src);
                    Hub.RunAegisDlg(lb);
                    Lib.InitSession(Src = src);
                    L = new Lock(P);
                }
                else
                    Lib.Register(P);
            }
            else
                ShowLicense();

            // The lock is read again so that mValid reflects whatever the user did.
            L = new Lock(P);
            mValid = Lib.IsOK(L);
        }

        mLastDate = L.Expiry;
        // Each line after the first two is CSV, with an ID in field 0 and a group code in field 2.
        var ary = L.GetData("Features", "").Split('\n');
        var floating = Lock.IsFloating;

        if (mValid)
        {
            var features = AllFeatures;
            // Slot numbers 1 to 12 are tried, skipping index 0.
            var tryFeature = Enumerable.Range(1, features.Length - 1).ToList();
            if (floating)
            {
                //floating license - enabled features are in cdata [FloatingF] attached to product 500
                int[] ff = ary.Skip(2).Select(x => x.SplitCSV(','))
                    .Where(x => x.Length >= 3 && x[2] == "500")
                    .Select(x => int.Parse(x[0])).ToArray();
                // For example, a line "3,x,500" adds features[3], which is Hoops.
                ff.ForEach(f => mLinkedFeatures |= features[f]);

                //check to see if we have fully enabled any linked features
                var f2 = (EFeature)((ulong)mLinkedFeatures & ~(ulong)notes.GetN("FeatureMask"));
                tryFeature.Clear();
                for (int i = 0; i < features.Length; i++)
                    if ((f2 & features[i]) != 0)
                        tryFeature.Add(i);
            }

            // Slot 8 is the index of Developer in AllFeatures, and taking it grants a fixed broad
            // set in place of the per-slot checks.
            if (L.Take(8))
                mFeatures = EFeature.Core | EFeature.Fold | EFeature.Bend | EFeature.Hoops | EFeature.Laser | EFeature.Punch | EFeature.BendTSO | EFeature.BendCell | EFeature.Trial | EFeature.Report | EFeature.CAD2D | EFeature.Internal | EFeature.Batch | EFeature.UI | EFeature.MachineDB | EFeature.ForeignBTools | EFeature.MaterialDB | EFeature.FormDB | EFeature.Trim | EFeature.Script | EFeature.GripperTool;
            else if (L.Take(0))
            {
                // Individual slots are tried only when slot 0 could be taken.
                foreach (int f in tryFeature)
                    if (L.Take(f))
                    {
                        mFeatures |= features[f];
                        // On a floating lock, Trial is released at once, so the flag stays set but
                        // the slot is not kept.
                        if (floating && features[f] == EFeature.Trial)
                            L.Release(f);
                    }

                //some sanity checks
                if ((mFeatures & EFeature.UI) != 0)
                    mFeatures |= EFeature.Core;
                // Developer is always cleared here, even when its slot was taken.
                mFeatures &= ~EFeature.Developer;
            }

            //DatabaseAPI is free for ALL flux customers
            mFeatures |= EFeature.CAD2D | EFeature.MachineDB | EFeature.ForeignBTools | EFeature.MaterialDB | EFeature.FormDB;
        }

        //machine list is passed when creating the lock, check for [Machine501] in cdata
        if (ary.Length > 2)
        {
            // This runs only when the data has more than two lines. Otherwise mMacIDs stays null
            // and IsMCValid rejects every ID.
            mMacIDs = ary.Skip(2).Select(x => x.SplitCSV(','))
                .Where(x => x.Length >= 3 && x[2] == "501")
                .Select(x => int.Parse(x[0])).ToArray();
            if (mMacIDs.IsBlank())
            {
                // When no machine lines are present, Bend or Fold grants the wildcard 1000, and
                // any other case loses Core.
                if (mFeatures.HasFlag(EFeature.Bend) || mFeatures.HasFlag(EFeature.Fold))
                    mMacIDs = new int[] { 1000 };
                else
                    mFeatures &= ~(EFeature.Core);     //need this for tests to pass - Punch only Ws won't open main program ?
            }
        }

        //enable API
        mFeatures |= EFeature.API;
    }

    /// <summary>
    /// A null list gives false, IDs 2001 to 9999 always pass, and otherwise the ID must be listed
    /// or the list must hold 1000. For example, {1000} accepts 42.
    /// </summary>
    public bool IsMCValid(int idMC)
    {
        if (mMacIDs == null)
            return false;

        if (idMC > 2000 && idMC < 10000)
            return true;

        return (mMacIDs.Contains(idMC) || mMacIDs.Contains(1000));
    }

    /// <summary>Check if a SDK customer can use the IDnr</summary>
    /// <param name="idMC"></param>
    public bool IsBTLibValid(int idMC)
    {
        return true;
    }

    /// <summary>
    /// Shows the license dialog on the UI thread with the translated error, ignores any exception,
    /// and always reports the event as handled.
    /// </summary>
    private bool Lock_SessionExpired(ELockError arg)
    {
        try
        {
            Hub.UIInvoker?.Invoke(new Action(() => ShowLicense(arg.XL())));
        }
        catch { }
        return true;
    }

    public EFeature GetMask(out DateTime lastDate)
    {
        lastDate = mLastDate;
        return mFeatures;
    }

    /// <summary>
    /// The index is the lock slot number passed to Take, so entry 0 is an empty mask for base slot
    /// 0.
    /// </summary>
    internal readonly static EFeature[] AllFeatures = new EFeature[]
    {
        0,
        EFeature.Fold, EFeature.Bend, EFeature.Hoops, EFeature.Laser, EFeature.Punch,
        EFeature.BendCell, EFeature.BendTSO, EFeature.Developer, EFeature.Trial, EFeature.Report, EFeature.Batch,
        EFeature.UI
    };

    /// <summary>
    /// Set by the constructor and read by AegisLockCB.FeatureMask.
    /// </summary>
    internal static IniFile Notes;
    internal static MMAegisLock It;

    public ILockSrc Src { get; private set; }

    /// <summary>
    /// Without a dialog hook this falls back to Lib.ShowUI. Otherwise the dialog gets the linked
    /// features and a status only when msg is not blank.
    /// </summary>
    public void ShowLicense(string msg = "")
    {
        if (Hub.RunAegisDlg == null)
            Lib.ShowUI(L);
        else
        {
            var lb = new AegisLockCB(this);
            lb.Features = mLinkedFeatures;
            if (!msg.IsBlank())
                lb.Status = msg;
            Hub.RunAegisDlg(lb);
        }
    }
}

/// <summary>
/// Dialog-side state for one lock: the user's details, status text and the actions that change the
/// lock.
/// </summary>
public class AegisLockCB
{
    public Lock? Lock;
    LockFile? mLockSrc;
    Product mProduct;

    /// <summary>
    /// Used before a valid lock exists. Server is filled in only when the source is not a lock
    /// file.
    /// </summary>
    public AegisLockCB(Product p, ILockSrc src)
    {
        mProduct = p;
        mLockSrc = src as LockFile;
        if (mLockSrc == null)
            Server = ((LockUrl)src)?.Target;
    }

    /// <summary>
    /// Starts from the current lock's details, and sets Status only when that lock is not valid.
    /// </summary>
    internal AegisLockCB(MMAegisLock lic)
    {
        mLockSrc = lic.Src as LockFile;
        if (mLockSrc == null)
            Server = ((LockUrl)lic.Src)?.Target;

        Lock = lic.L;
        mProduct = lic.P;
        Serial = Lock.Serial;
        UserName = Lock.User;
        Email = Lock.Email;
        if (!Lib.IsOK(Lock))
            Status = ((ELockError)Lock.Status).XL();
    }

    public bool DetailsOK => !Serial.IsBlank() && !UserName.IsBlank() && !Email.IsBlank();
    public bool IsFloating => Lock.IsFloating;
    /// <summary>
    /// Registration is offered only for a non-floating, inactive lock that has no serial.
    /// </summary>
    public bool CanRegister => (!IsFloating && !IsActive && string.IsNullOrEmpty(Lock?.Serial));
    public bool CanRenew => !IsFloating && Lock?.Status != null;
    public bool IsActive => Lock != null && Lib.IsOK(Lock);

    public string? Serial { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? Status { get; set; }
    public string? Server { get; private set; }
    public EFeature Features { get; set; }
    /// <summary>
    /// Stored in Notes.ini as an int, and the next construction uses it to skip linked features.
    /// </summary>
    public EFeature FeatureMask
    {
        get => (EFeature)MMAegisLock.Notes.GetN("FeatureMask");
        set => MMAegisLock.Notes.Set("FeatureMask", (int)value);
    }

    /// <summary>
    /// A LockException becomes translated Status text unless throwException is set. The result is
    /// IsActive, so a lock that registers but is invalid also gives false.
    /// </summary>
    public bool Register(bool throwException = false)
    {
        try
        {
            Lock = Lock.Register(mProduct, Serial, UserName, Email, mLockSrc);
        }
        catch (LockException x)
        {
            if (throwException)
                throw;

            Status = x.Error.XL();
            if (!x.Message.IsBlank())
                Status += ": " + x.Message;
        }
        return IsActive;
    }

    /// <summary>
    /// Builds a fresh Lock, then registers it if possible or else opens Lib's UI.
    /// </summary>
    public bool RegisterWithAegisUI()
    {
        Lock = new Lock(mProduct);
        if (CanRegister)
            Lock = Lock.Register(mProduct);
        else
            Lib.ShowUI(Lock);
        return IsActive;
    }

    public EFeature[] AllFeatures => MMAegisLock.AllFeatures;

    /// <summary>
    /// Clears Status, and after a renewal rebuilds Lock so it shows the new state. A LockException
    /// sets Status and returns false.
    /// </summary>
    public async Task<bool> Update(bool iRenew)
    {
        try
        {
            Status = "";
            var ok = await Lock.UpdateAsync(Serial, mLockSrc, iRenew);
            if (iRenew)
                Lock = new Lock(mProduct);
            return ok;
        }
        catch (LockException x)
        {
            Status = ((ELockError)x.Error).XL();
            if (!x.Message.IsBlank())
                Status += ": " + x.Message;
        }
        return false;
    }
}
