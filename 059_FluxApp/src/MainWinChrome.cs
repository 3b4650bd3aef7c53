/*
 * Supplies the main window's minimize, restore/maximize and close buttons, and tracks in the
 * static mRestored whether the window is out of its maximized state. Under Permit.ShopFloor the
 * buttons are built but never added, and no key listener is registered. ToggleFullScreen, reached
 * from the restore button or F11, and SetButton both update mRestored and then swap the restore
 * icon to match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Flux.UI;

namespace Flux.App;

[PStatic]
public class MainWinChrome : StackPanel
{
    [PStatic]
    static bool mRestored;

    public static bool Restored => mRestored;

    readonly Image? mIRestore;
    readonly Image mIMinimize;
    readonly Image mIClose;

    public MainWinChrome()
    {
        Orientation = Orientation.Horizontal;

        mIMinimize = UI.Icon("minimize").SetMargin(12, 0, 12, 0);
        mIMinimize.AddClickHandler((_, _) => BA.MainWin.WindowState = WindowState.Minimized);
        mIRestore = UI.Icon("restore").SetMargin(12, 0, 12, 0);
        mIRestore.AddClickHandler(ToggleFullScreen);
        mIClose = UI.Icon("close").SetMargin(12, 0, 12, 0);
        mIClose.AddClickHandler((_, _) => MainWindow.It.CmdExit());

        if (!Permit.ShopFloor)
        {
            this.Add(mIMinimize).Add(mIRestore).Add(mIClose);
            KeyNotify.Listen(KeyNotify.EClient.Flux, KeyWatch);
            MainWindow.It.Maximized = !mRestored;

            if (mRestored)
            {
                mIRestore.Source = UI.GetUIIcon("maximize");
            }
        }

        FX.LanguageChanged += (_, _) => LangChanged();
        LangChanged();
    }

    bool KeyWatch(Key key)
    {
        if (key == Key.F11)
        {
            // The handler ignores its arguments, so nulls are passed. Returning true reports F11
            // as handled, while F8 falls through to return false.
            ToggleFullScreen(null, null!);
            return true;
        }

        if (key == Key.F8)
        {
            PartEditor? pe = PartEditor.Current;

            if (pe?.Skin == EPartView.MachineFrom)
            {
                Debug.SetBool(EDbg.DebugCrumbs, !Debug.GetBool(EDbg.DebugCrumbs));
                // After DebugCrumbs is flipped, setting Skin to another view and back re-applies
                // the MachineFrom view.
                pe.Skin = EPartView.ProgSource;
                pe.Skin = EPartView.MachineFrom;
            }
        }

        return false;
    }

    void LangChanged()
    {
        mIMinimize.SetTooltip(Str.Minimize);
        mIRestore!.SetTooltip(Str.Restore);
        mIClose.SetTooltip(Str.Close);
    }

    void ToggleFullScreen(object? sender, RoutedEventArgs e)
    {
        // With Experimental.WindowMode the real window is restored or maximized through
        // SystemCommands; otherwise only the MainWindow.Maximized flag is flipped.
        if (Experimental.WindowMode)
        {
            if (MainWindow.It.WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(MainWindow.It);
                mRestored = true;
            }
            else
            {
                SystemCommands.MaximizeWindow(MainWindow.It);
                mRestored = false;
            }
        }
        else
        {
            MainWindow.It.Maximized = !MainWindow.It.Maximized;
            mRestored = !MainWindow.It.Maximized;
        }

        mIRestore!.Source = UI.GetUIIcon(mRestored ? "maximize" : "restore");
    }

    public void SetButton()
    {
        // This sets the flag to true when the window is not maximized, the same meaning used in
        // ToggleFullScreen.
        mRestored = MainWindow.It.WindowState != WindowState.Maximized;
        mIRestore!.Source = UI.GetUIIcon(mRestored ? "maximize" : "restore");
    }
}
