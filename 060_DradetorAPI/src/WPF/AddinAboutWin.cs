using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Dradetor;

using static Dradetor.Str;

namespace Dradetor.API.WPF {

/// <summary>A modal dialog to display version and license info about teh currently running fennoza</summary>
public class AddinAboutWin : PXWindow {

AddinAboutWin() {
  string io = BA.GetInstalledApps(false);
  Init(XLator.XL(KVersionInfo) + " " + Lib.FennozaBuild, EFlag.FixedSize | EFlag.ShowTitle | EFlag.ShowClose);
  string c = XLator.XL(KFennozaCopyright, DateTime.Now.Year);
  // Expiry 0 means permanent, 1 means tomorrow, and up to 9999 gives a day count; above that it
  // shows developer or expiry-date text, and below 0 it shows expired.
  string l = Lic.Expiry == 0 ? XLator.XL(PermanentLicense) :
    Lic.Expiry == 1 ? XLator.XL(ExpiresTomorrow) :
      Lic.Expiry <= 9999 ? XLator.XL(ExpiresInDays, Lic.Expiry) :
        Lic.Expiry > 0 ? XLator.XL(Lic.Developer ? DevLicense : KExpireOn) : XLator.XL(LicenseExpired);
  c = c + "\n\n" + l;
  if(Lic.Demo) c = c + "\n\n" + XLator.XL(DemoMsg);
  c += "\n"; var appName = Dradetor.API.CAD.Addin.AppName;
  if(!appName.IsBlank()) {
    var arch = Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit";
    var desc = RuntimeInformation.FrameworkDescription;
    var key = appName + "=";
    // Picks the installed-apps entry that starts with the add-in name and "=", matched
    // case-insensitively, and keeps the text after that key to show next to the name.
    var avals = io.SplitCSV().FirstOrDefault(x => x.StartsWithIC(key))?.Replace(key, "");
    if(avals is not null) avals = " " + avals;
    c += $"\n{appName.XL()}{avals} • {arch} • {desc}";
  }
  c += $"\n{XLator.XL(Str.User)}: {DB.User.FullName} • {DB.User.Roles.XL()}";
  Panel.Children.Add(MakeRLabel(c));
}

public static void Run() => PX.RunDialog(new AddinAboutWin());
} // AddinAboutWin
} // Dradetor.API.WPF
