/*
 * Builds the about window: a logo at the top, a credits link and an optional license button at the
 * bottom, and one text block of version, build, platform and license details assembled in a single
 * StringBuilder. The window and the logo then fade in from fully transparent.
 */
namespace Flux.App;

using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;

class AboutBox : FXWindow
{
    public AboutBox()
    {   MinWidth = 400;
        this.SetWindowPositionFromTopLeft(150, 150);
        Init("", EFlag.FixedFrame|EFlag.Stipple2|EFlag.NoInOutAnim);
        // In WPF a window's Opacity only shows when transparency is allowed, and the fade-in at
        // the end of the constructor depends on it.
        AllowsTransparency = true;

        var img = UI.GetFluxImage(Permit.Logo).ToImage()
                .SetMargin(14,0,0,0).Set(HorizontalAlignment.Left);
        // The drop shadow is left off for the Valdano and Taldelor logos.
        if(!Permit.Valdano && !Permit.Taldelor)
            img.Effect = new DropShadowEffect { Opacity=0.2, BlurRadius=3.0, ShadowDepth=3.0 };
        Panel.Add(img, Dock.Top);

        var h = new Hyperlink {FocusVisualStyle=null};
        h.Inlines.Add("Credits");
        var tb = new TextBlock {  Width=100, Height=23, Margin=new Thickness(28,4,14,14),
                                        HorizontalAlignment=HorizontalAlignment.Left };
        tb.Inlines.Add(h);
        Panel.Add(tb, Dock.Bottom);
        // Each click opens a new, modal credits dialog.
        h.Click += (sender,e) => {
            var w = new CreditsDlg();
            w.ShowDialog();
        };
        // Called with check:true only to decide whether the button is added at all. The click
        // handler calls it again with check:false and reports any exception through FX.Out, so a
        // failure cannot escape the handler.
        if(Permit.ShowAegisLicense(check:true))
        {   var btn = new Button {Content="License...", Width=100, Height=23,
                        Margin=new Thickness(28,10,14,14), HorizontalAlignment=HorizontalAlignment.Left };
            Panel.Add(btn, Dock.Bottom);
            btn.Click += (sender,e) => {
                try{ Permit.ShowAegisLicense(check:false); }
                catch(Exception ex) { FX.Out(EOut.Error, ex.Message); }
            };
        }
        //assembly
        var versionInfo = new StringBuilder();
        versionInfo.Append(4241.XL()+"\nCopyright © 2014-");
        versionInfo.Append("2024");
        versionInfo.Append(" Lanmetec\n"+4242.XL()+"\n");
        if(!Permit.AppName.IsBlank())
        {   versionInfo.Append("\n");
            versionInfo.Append(Permit.AppName);
        }
        // This avoids printing the build number twice. For example, version "5.1.1234" with build
        // 1234 gives "Build 5.1.1234", while version "5.1" with build 1234 gives "Version 5.1
        // (Build 1234)".
        if(BA.DeveloperMC || FX.Version.Contains(FX.BuildNo.ToString()))
            versionInfo.Append("\nBuild "+FX.Version);
        else
            versionInfo.Append($"\nVersion {FX.Version} (Build {FX.BuildNo})");
        versionInfo.Append(" • ");
        if(Environment.Is64BitProcess)
            versionInfo.Append("64-bit");
        else
            versionInfo.Append("32-bit");
        versionInfo.Append(" • "+RuntimeInformation.FrameworkDescription);
        versionInfo.Append("\n"+4243.XL()+" • ");
        versionInfo.Append("2024 Dec 24");
        versionInfo.Append(" • 45.00°N 7.00°E");
        //taldelor
        if(Permit.Flavor==EFlavor.TaldelorWindows && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {   using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Taldelor");
            if(key?.GetValue("Serial") is string sn)
            {   if(key.GetValue("Company") is string company)
                {   versionInfo.Append("\n\n"+18500.XL(company));
                    // Joins the part of the registry serial before its first dash with the lock's
                    // serial number. For example, "AB-123" with lock serial "XYZ" gives "AB-XYZ".
                    versionInfo.Append("\n"+18501.XL($"{sn.Split('-')[0]}-{Internal.TaldelorLock.It.SerialNo}"));
                    var expiry = Internal.TaldelorLock.It.Expiry;
                    if(!expiry.IsBlank())
                        versionInfo.Append("\n"+18502.XL(expiry));
                }
            }
        }
        // The developer note takes precedence, so at most one of the two notes is appended.
        if(BA.DeveloperMC)
            versionInfo.Append("\n\nDeveloper build.\nDo not ship to customers.");
        else if(Permit.Trial)
            versionInfo.Append("\n\n"+346.XL());

        Panel.Children.Add(new TextBlock { Text=versionInfo.ToString(), Margin=new Thickness(28,20,14,14)});
        
        // Both elements start invisible. The logo uses the longer animation time, so it finishes
        // fading in after the window.
        Opacity = 0;
        img.Opacity = 0;
        UI.AnimateProps(this, AnimationTime.Long, null, UIElement.OpacityProperty, 1.0);
        UI.AnimateProps(img, AnimationTime.XLong, null, UIElement.OpacityProperty, 1.0);
    }
}
