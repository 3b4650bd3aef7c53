/*
 * Works out once per process, in the static constructor, which flavor the program runs as and
 * which feature bits it gets, then exposes them as static flags. The flavor comes from a local
 * flavor file, then an environment variable, the command line and the SDK marker, each later
 * source overriding the earlier. A lock object chosen by flavor returns the feature mask E. F is
 * the reported flavor and LF the one used for lock lookups; they differ only in an SDK session
 * that imitates another flavor. Enforce ends the process when the mask lacks the core bit, and the
 * machine checks ask the same lock objects, caching their answers.
 */
namespace Flux;

using System.Windows;
using Flux.Internal;

/// <summary>License to run this program</summary>
public class Permit
{
   // ReSharper disable IdentifierTypo
   public static bool Batch       => (E & EFeature.Batch)       != 0;
   /// <summary>
   /// True only for the ShopFloor flavor whose install mode is one of the two recognized values;
   /// any other mode string leaves this false.
   /// </summary>
   public static bool ShopFloor   => SFTouchpoint || SFSyrerel;
   public static bool SFTouchpoint=> F == EFlavor.ShopFloor && FluxSFType == "touchpoint";
   public static bool SFSyrerel     => F == EFlavor.ShopFloor && FluxSFType == "syrerel";
   public static bool Boost       => F == EFlavor.Boost;
   public static bool BoostTZLaser=> F == EFlavor.Boost && BoostTZType == "laser";
   public static bool BoostTZBend => F == EFlavor.Boost && BoostTZType == "bend";
   public static bool Bend        => (E & EFeature.Bend)        != 0;
   public static bool BendCell    => (E & EFeature.BendCell)    != 0;
   public static bool ForeignBTools => (E & EFeature.ForeignBTools) != 0;
   /// <summary>
   /// Unlike the other feature flags, this one can be changed at run time, and the setter edits the
   /// shared mask E, so every later read of BendTSO sees the new value.
   /// </summary>
   public static bool BendTSO
   {
      get => (E & EFeature.BendTSO) != 0;
      set
      {
         if (value)
            E |= EFeature.BendTSO;
         else
            E &= ~EFeature.BendTSO;
      }
   }
   public static bool Viewer      => F == EFlavor.Viewer;
   public static bool CAD2D       => (E & EFeature.CAD2D)       != 0;
   /// <summary>
   /// Needs the CAD2D bit and is always false in the Boost flavor, whatever the mask says.
   /// </summary>
   public static bool Edit2D      => F != EFlavor.Boost && CAD2D;
   public static bool FormDB      => (E & EFeature.FormDB)      != 0;
   /// <summary>
   /// Also true without the Developer bit when the developer environment switch read by TruDev is
   /// on outside tests.
   /// </summary>
   public static bool Developer   => (E & EFeature.Developer)   != 0 || TruDev;
   public static bool Fold        => (E & EFeature.Fold)        != 0;
   /// <summary>
   /// All three conditions must hold: not testing, the FLUXTRIM switch on, and the Trim bit
   /// granted.
   /// </summary>
   public static bool Trim        => !BA.Testing && BA.GetEnvSwitch("FLUXTRIM") && (E & EFeature.Trim) != 0;
   public static bool Hoops       => (E & EFeature.Hoops)       != 0;
   public static bool Laser       => (E & EFeature.Laser)       != 0;
   public static bool Layout      => Laser || Punch;
   public static bool Taldelor      => Flavor == EFlavor.Taldelor;
   public static bool MachineDB   => (E & EFeature.MachineDB)   != 0;
   public static bool MaterialDB  => (E & EFeature.MaterialDB)  != 0;
   public static bool OneCore     => Flavor == EFlavor.OneCore;
   public static bool Punch       => (E & EFeature.Punch)       != 0;
   public static bool Report      => (E & EFeature.Report)      != 0;
   public static bool Script      => (E & EFeature.Script)      != 0;
   public static bool Trial       => (E & EFeature.Trial)       != 0;
   public static bool Valdano      => (E & EFeature.Valdano)      != 0;
   /// <summary>
   /// Uses the locking flavor, so an SDK session that imitates Valdano also counts.
   /// </summary>
   public static bool ValdanoTZLaser => LF == EFlavor.Valdano && ValdanoTZType == "laser";
   public static bool ValdanoTZBend=> LF == EFlavor.Valdano && ValdanoTZType == "bend";
   /// <summary>
   /// True whenever the process is not hosted by the SDK.
   /// </summary>
   public static bool TSO         => !FX.IsFluxSDK;
   public static bool UI          => (E & EFeature.UI)          != 0;
   /// <summary>
   /// The Core bit decides validity; a flavor whose GetFeature case returns 0 therefore fails
   /// Enforce.
   /// </summary>
   public static bool Valid       => (E & EFeature.Core)        != 0;
   public static bool TruDev      => !BA.Testing && BA.GetEnvSwitch("TRUMPFDEVELOPER");
   public static bool GripperTool => (E & EFeature.GripperTool) != 0;
   public static bool ValdanoDemo  => (E & EFeature.ValdanoDemo)  != 0;
   public static bool EasyPro     => Flavor == EFlavor.EasyPro;
   public static bool API         => (E & EFeature.API)         != 0;
   /// <summary>
   /// Filled lazily on first read; with no FluxSFType variable it becomes "touchpoint", so a
   /// ShopFloor install defaults to SFTouchpoint.
   /// </summary>
   private static string _FluxSFType;
   /// <summary>In what mode is FluxSF installed? "Syrerel" or "Touchpoint"</summary>
   private static string FluxSFType => _FluxSFType ??= (Environment.GetEnvironmentVariable("FluxSFType") ?? "touchpoint").ToLower();
   /// <summary>ValdanoTZ | BoostTZ mode, "laser" or "bend"</summary>
   private static string ValdanoTZType = "bend", BoostTZType = "bend";
   /// <summary>The user flavor/edition</summary>
   public static EFlavor Flavor => F;
   /// <summary>The last date the application is valid</summary>
   public static DateTime LastDate => mLastDate;
   /// <summary>Watermark logo</summary>
   public static string Logo
   {
      get
      {
         // Valdano and Boost choose between two logos from their TZ type, which comes from the
         // flavor file and defaults to "bend".
         return F switch
         {
            EFlavor.Valdano      => ValdanoTZLaser ? "tz-laser-logo.png" : "tz-bend-logo.png" ,
            EFlavor.Boost       => BoostTZLaser ? "tz-laser-logo.png" : "tz-bend-logo.png" ,
            EFlavor.ShopFloor   => "tz-bend-logo.png" ,
            EFlavor.EasyPro     => "easypro.png" ,
            EFlavor.OneCore     => "onecore.png" ,
            EFlavor.Taldelor      => "taldelor-logo.png" ,
            _                   => "fluxlogo.png",
         };
      }
   }
   /// <summary>
   /// The application name that is displayed at all over the app
   /// </summary>
   public static string AppName
   {
      get
      {
         // Uses F, so an SDK session gets the default name even when LF imitates another flavor.
         return F switch
         {
            EFlavor.ShopFloor   => "TecZone Bend (ShopFloor)" ,
            EFlavor.Engine      => "Flux Engine" ,
            EFlavor.Valdano      => ValdanoTZLaser ? "TecZone Laser" : "TecZone Bend" ,
            EFlavor.Taldelor      => "Taldelor Bend" ,
            EFlavor.OneCore     => "OneCore" ,
            EFlavor.EasyPro     => "Easy Programming" ,
            EFlavor.Boost       => BoostTZLaser ? "TecZone Laser (Boost)" : "TecZone Bend (Boost)" ,
            EFlavor.Viewer      => "Flux Bend Viewer" ,
            _                   => "Flux",
         };
      }
   }
   /// <summary> Settings overlay file for the current flavor </summary>
   public static string SettingsOverlay
   {
      get
      {
         // The two ShopFloor modes are checked before the flavor switch, so they win; for example
         // FluxSFType "syrerel" yields "delta-sfdelem.curl". Flavors the switch does not list,
         // such as OneCore or SDK, get null.
         return SFTouchpoint ? "delta-sftouchpoint.curl" : 
                SFSyrerel ? "delta-sfdelem.curl" : 
                F switch
                {
                   EFlavor.Dev         => "delta-dev.curl" ,
                   EFlavor.Flux        or
                   EFlavor.Engine      or
                   EFlavor.Viewer      => "delta-meta.curl" ,
                   EFlavor.Valdano      => "delta-valdano.curl" ,
                   EFlavor.Boost       => "delta-boost.curl" ,
                   EFlavor.Taldelor      => "delta-taldelor.curl" ,
                   _                   => null,
                };
      }
   }
   public static string CMLicenseType { get; set; }
   public static string CMContainerSerial { get; set; }
   /// <summary>The licensed flavor of the app</summary>
   private static EFlavor F = EFlavor.Flux;
   /// <summary>The licensed flavor for locking purposes</summary>
   private static EFlavor LF = EFlavor.Flux;
   /// <summary>The features given to the current user</summary>
   private static EFeature E;
   /// <summary>The floating license locking object</summary>
   private static MMAegisLock mAegisLock;
   /// <summary>The node locked license object</summary>
   private static TWibuLock mWibuLock;
   /// <summary>Cached machine validity, by post family and by machine id</summary>
   private static Dictionary<EPost, bool> mPostMap1 = new();
   /// <summary>
   /// Shared by the Aegis and Taldelor lookups, keyed by machine id; only one of them is reached
   /// for a given LF.
   /// </summary>
   private static Dictionary<int, bool> mPostMap2 = new();
   /// <summary> Last valid date of license </summary>
   private static DateTime mLastDate = new (2099, 12, 31);
   
   // ReSharper restore IdentifierTypo
   static Permit()
   {
      // open .flavor file
      string path = BA.GetLocalFile("Flux.flavor");
      if (path.IsFile())
      {
         string[] lines = BA.ReadAllLines(path);
         // An unknown first line falls back to the Flux flavor; parsing ignores case.
         if (!Enum.TryParse(lines.FirstOrDefault()!.Trim(), true, out F))
            F = EFlavor.Flux;
         foreach (string s in lines.Skip(1))
         {
            if (s.StartsWithIC("Fennoza="))
            {
               FX.FennozaFlavor = s.Substring(7).Trim();
               break;
            }
            else if (s.StartsWithIC("ValdanoTZType="))
            {
               ValdanoTZType = s.Substring(13).Trim().ToLowerInvariant();
               break;
            }
            else if (s.StartsWithIC("BoostTZType="))
            {
               BoostTZType = s.Substring(12).Trim().ToLowerInvariant();
               break;
            }
         }
      }

      // This parse is case sensitive and, when it succeeds, replaces the flavor read from the
      // file.
      if (Enum.TryParse(Environment.GetEnvironmentVariable("FLUXAPI_FLAVOR"), out EFlavor eflav))
         F = eflav;

      // Flavor override from the command line
      foreach (var arg in Environment.GetCommandLineArgs())
         if (arg.StartsWithIC("-FLAVOR="))
            if (Enum.TryParse(arg.Substring(8).Trim(), true, out EFlavor flav))
               F = flav;

      // When run from FluxSDK, the env var FLUXSDK_ACTIVE is set
      if (Environment.GetEnvironmentVariable("FLUXSDK_ACTIVE") == "YES")
         F = EFlavor.SDK;

      // LF starts equal to F; in SDK mode the switch below reassigns it inside each GetFeature
      // call, while F stays SDK.
      LF = F;
      if (F == EFlavor.SDK)
      {
         // set FLUXSDKLICENSEMODE=[Flux|Valdano|Boost|Taldelor], normal=Flux
         string mode = (Environment.GetEnvironmentVariable("FLUXSDKLICENSEMODE")??"").ToUpperInvariant();
         // The mode is upper-cased and empty when unset, so the default arm creates an Aegis lock,
         // leaves LF as SDK and also sets mLastDate.
         EFeature feat = mode switch
         {
            "BOOST"  => GetFeature(LF=EFlavor.Boost),
            "VALDANO" => GetFeature(LF=EFlavor.Valdano),
            "TALDELOR" => GetFeature(LF=EFlavor.Taldelor),
            _        => (mAegisLock = new(false)).GetMask(out mLastDate),
         };
         E = feat; 
         // Returning here skips the general GetFeature(F) call, so an SDK session never takes the
         // SDK arm of that switch.
         return;
      }

      E = GetFeature(F);
      return;

      // Determine the features to give to a particular flavor
      EFeature GetFeature(EFlavor flavor)
      {
         EFeature feature;
         switch (flavor)
         {
            /******************
             * Special Flavors *
             ******************/
            case EFlavor.Viewer:
               // The viewer gets a fixed mask with no lock object created.
               return EFeature.FLAVOR_BENDVIEWER;
            // For the Flux automation engine
            case EFlavor.Engine:
               feature = EFeature.FLAVOR_ENGINE;
               // The Engine bit is removed unless an Aegis license is present; the rest of the
               // flavor mask is kept.
               if (!Locking.API.Lock.IsAegisLicensed()) feature &= ~EFeature.Engine;
               return feature;
            // For Flux engineer developing new Flux features
            case EFlavor.Dev:
               feature = EFeature.FLAVOR_DEV;
               // The Developer bit survives only when the FLUXDEVELOPER switch is set.
               if (!BA.GetEnvSwitch("FLUXDEVELOPER")) feature &= ~EFeature.Developer;
               return feature;
            /***************
             * MMAegisLock *
             ***************/
            case EFlavor.Flux:
            case EFlavor.OneCore:
               // The lock is kept in mAegisLock for later machine and tool-lib checks; GetMask
               // also writes the license end date into mLastDate.
               return (mAegisLock = new(FX.IsApi && Locking.API.Lock.IsAegisLicensed())).GetMask(out mLastDate);
            /******************
             * TWibuLock *
             ******************/
            case EFlavor.Boost:
               // Stored in mWibuLock so IsMCInstallable and IsMCValid can later ask the same lock
               // about post families.
               mWibuLock = new TWibuLockBoost(  );
               return mWibuLock.GetMask(flavor);
            /*****************************
             * TWibuLock *
             *****************************/
            case EFlavor.Valdano:
            case EFlavor.ShopFloor:
            case EFlavor.EasyPro:
               // One lock class serves all three flavors; GetMask receives the flavor to tell them
               // apart.
               mWibuLock = new TWibuLockValdano();
               return mWibuLock.GetMask(flavor);
            /***************
             * Taldelor      *
             ***************/
            case EFlavor.Taldelor:
               // The Taldelor lock is a singleton and leaves mAegisLock and mWibuLock null.
               return TaldelorLock.It.GetMask();
            default:
               return 0;
         }
      }
   }
   public static void Enforce(bool ui)
   {
      // Reads as !Valid || (ui && !UI): a non-UI caller only needs the core bit.
      if (!Valid || ui && !UI)
      {
         // Three cases give the same generic text; only a floating Aegis license that has not
         // expired reports too many running copies.
         var reason =
            mAegisLock == null ? "No valid application license found." :
            !Locking.API.Lock.IsFloating? "No valid application license found." :
            (LastDate-DateTime.Now).Days < 0 ? "No valid application license found." :
            $"Too many copies of {FX.AppName} running.";

         MessageBox.Show($"{reason}\n{FX.AppName} cannot continue.", FX.AppName, MessageBoxButton.OK, MessageBoxImage.Warning);

         // Exits with -1 right after the dialog, so no caller code runs past a failed check.
         Environment.Exit(-1);
      }
   }
   /// <summary>
   /// Return whether a tool lib is authorized for float license.
   /// Assume valid for all other licenses or if checking is disabled
   /// </summary>
   /// <param name="idTools">Internal toolset code</param>
   public static bool IsBTLibValid(int idTools) => F is not EFlavor.Flux and not EFlavor.Taldelor || mAegisLock == null || mAegisLock.IsBTLibValid(idTools);

   /// <summary>
   /// Return whether it is desired to install a machine of the given type
   /// </summary>
   /// <param name="idMC">7-digit MC Id</param>
   /// <param name="family">The PostFamily</param>
   public static bool IsMCInstallable(int idMC, EPost family)
   {
      // Order matters: the id ranges and developer flavors are settled before any lock is asked.
      if (idMC.Between(121_001, 121_056))
         return BA.DeveloperMC || BA.Testing;
      if (idMC.Between(400_000, 400_999))
         return Bend;
      if (F is EFlavor.Dev or EFlavor.Engine or EFlavor.Viewer)
         return true;
      if (idMC.Between(1000, 1999))
         return true;
      if ((F is EFlavor.Flux or EFlavor.SDK) && mAegisLock != null)
         return mAegisLock.IsMCValid(idMC);
      if (LF == EFlavor.Taldelor)
         return TaldelorLock.It.IsMCValid(idMC);
      // The middle digits pick the rule; for example 2230001 / 1000 = 2230 and 2230 % 100 = 30, so
      // it takes the laser arm, and under EasyPro it is accepted from the listed ids. An id such
      // as 2500 gives 2 and falls to the default, where 2500 > 9999 is false.
      return (idMC / 1000 % 100) switch
      {
         >= 10 and <= 19 => Fold,
         21              => BendCell ? Bend : false,
         22              or 20 => !Bend ? false : family is EPost.VARIOPRESS_130 or EPost.VARIOPRESS_600 ? IsMCValid(idMC, family) : mWibuLock == null || mWibuLock.IsMCKnown(family),
         30              => EasyPro ? new[]{130166, 130167, 130175, 130214, 2230001}.Contains(idMC) : !Laser ? false : mWibuLock != null ? mWibuLock.IsMCKnown(family) : true,
         _               => idMC > 9999, 
      };
   }
   public static bool IsMCValid(int idMC, EPost family)
   {
      // Stays false for flavors the switch does not list, such as OneCore, so only ids from 1000
      // to 1999 pass for them.
      bool b = false;
      if (idMC is >= 1000 and <= 1999)
         return true;
      switch (LF)
      {
         case EFlavor.Dev:
         case EFlavor.Engine:
         case EFlavor.ShopFloor:
         case EFlavor.Viewer:
            b = true;
            break;
         case EFlavor.Valdano:
         case EFlavor.Boost:
         case EFlavor.EasyPro:
            // Checks the EasyPro flavor through F while the switch uses LF; the same 30 rule as in
            // IsMCInstallable bypasses the lock.
            if (EasyPro && idMC / 1000 % 100 == 30)
               return true;
            // Results are cached per post family for the Wibu lock and per machine id for the
            // Aegis and Taldelor locks, so each lock is asked only once.
            if (!mPostMap1.TryGetValue(family, out b))
               mPostMap1[family] = b = mWibuLock.IsMCValid(family);
            break;
         case EFlavor.Flux:
         case EFlavor.SDK:
            if (!mPostMap2.TryGetValue(idMC, out b))
               mPostMap2[idMC] = b = mAegisLock.IsMCValid(idMC);
            break;
         case EFlavor.Taldelor:
            if (!mPostMap2.TryGetValue(idMC, out b))
               mPostMap2[idMC] = b = TaldelorLock.It.IsMCValid(idMC);
            break;
      }
      return b;
   }
   /// <summary>
   /// Tests always use the Taldelor lookup.
   /// </summary>
   public static string GetWibu(int idMC) => (BA.Testing ? EFlavor.Taldelor : LF) switch
   {
      EFlavor.Boost   => TWibuLockBoost.GetWibu(idMC),
      EFlavor.Valdano  => TWibuLockValdano.GetWibu(idMC),
      EFlavor.Taldelor  => TaldelorLock.It.GetWibu(idMC),
      _               => null,
   };
   /// <summary>
   /// Returns false when no Aegis license is loaded. With check set it only reports whether the
   /// license could be shown, which is false in silent mode, and shows nothing.
   /// </summary>
   public static bool ShowAegisLicense(bool check = false)
   {
      if (MMAegisLock.It?.L == null)
         return false;
      if (check)
         return !FX.Silent;
      MMAegisLock.It?.ShowLicense("");
      return true;
   }
}
