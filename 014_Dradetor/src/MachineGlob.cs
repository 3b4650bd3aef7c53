/*
 * Supplies the editor fields and the tooltip content for a selected Machine. GetUI adds the name
 * field, an NC extension field that appears only for NC machines, an output path field checked by
 * ValidatePath, an enable checkbox bound to IsMachineEnabled, and next/previous buttons that move
 * the selection. GetTips shows the machine name as a header, then the brand if it is set, the
 * process, and the tech description if a tech is defined. The static mFXConfigUpdated flag is
 * shared by every instance; when it is set, OnDetach resyncs the FX config and then clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Dradetor.UI;
using static Dradetor.Str;

namespace Dradetor
{
  internal class MachineGlob : Glob
  {
    /// <summary>
    /// Static, so a change made through any instance is seen by whichever instance detaches next.
    /// </summary>
    protected static bool mFXConfigUpdated = false;

    private static readonly char DirChar = Path.DirectorySeparatorChar;
    public MachineGlob(Machine obj) : base(obj) { }
    public override void GetUI(List<GElement> set)
    {
      set.AddTextBox(EGTag.Name, Obj, "Name", null);
      if (Obj is NCMachine)
        set.AddTextBox(EGTag.NCExtension, Obj, "NCExtension", null);
      set.AddTextBox(EGTag.OutputDestination, Obj, "OutPath", ValidatePath);
      set.AddCheckBox(EGTag.Enabled, this, nameof(IsMachineEnabled));
      set.AddNavigate(GNavigate.EDir.Next, EGTag.Next, () => MoveSelection(1));
      set.AddNavigate(GNavigate.EDir.Prev, EGTag.Prev, () => MoveSelection(-1));
    }
    public override void GetTips(List<GElement> set)
    {
      var mac = Obj as Machine;
      set.AddHeader(mac.Name);
      if (!mac.Brand.IsBlank())
        set.AddInfo(EGTag.Brand, mac.Brand);
      set.AddInfo(_Code, mac.Process);
      if (mac.Tech != ETech._Undefined)
        set.AddInfo(_Tech, mac.TechDesc);
    }
    /// <summary>
    /// Reads false when Obj is not a Machine.
    /// </summary>
    public bool IsMachineEnabled { get => (Obj as Machine)?.IsEnabled == true;
      set
      {
        var mac = Obj as Machine;
        if (mac.IsEnabled == value)
          return;
        // The warning appears only when a currently enabled machine is being turned off, and the
        // change still goes through.
        if (mac.IsEnabled && mac.HasActiveLayouts())
          BA.Out(EOut.Warning, XLator.XL(_HasActiveLayouts, mac.Name));
        mac.IsEnabled = value; 
      }
    }
    /// <summary>
    /// Wraps around at either end: with the order A,B,C and C selected, n=1 finds nothing after C
    /// and falls back to A. With n=-1 the order is reversed to C,B,A, so from A it wraps to C.
    /// </summary>
    private void MoveSelection(int n)
    {
      var mac = Hub.Selection as Machine;
      var set = Machine.All.StdOrderBy();
      if (n < 0)
        set = set.Reverse();
      Machine newMac = null;
      if (n == 1 || n == -1)
        newMac = set.SkipWhile(x => x != mac).Skip(1).FirstOrDefault();
      if (newMac == null)
        newMac = set.FirstOrDefault();
      GlobHost.ShowPinned = true;
      Hub.Selection = newMac;
    }
    protected override void OnDetach()
    {
      if (mFXConfigUpdated)
        FX.SyncConfig(!Vault.CheckPermissions(EFactoryData.NativeLayouts, true));
      mFXConfigUpdated = false;
      base.OnDetach();
    }
    /// <summary>
    /// Returns null when the path is accepted, otherwise the Str key of the message to show.
    /// </summary>
    protected static Str? ValidatePath(string value)//null is valid
    {
      if (value.IsBlank())//is optional
        return null;
      //0. good bet for path
      const Str rel = _MustBeAbsolutePath;
      if (!Path.IsPathRooted(value))
        return rel;
      //1. valid chars only
      const Str invalid = _InvalidFilePathChars;
      //"Always qualify a path before using it with an API that might behave differently with nonqualified input."
      string drivePath = value;
      // The root is cut off before checking characters, so "C:\Out\Jobs" with root "C:\" (length
      // 3) becomes "Out\Jobs".
      int drLen = Path.GetPathRoot(value).Length;
      value = drivePath.Substring(drLen, drivePath.Length - drLen).TrimStart(DirChar);
      if (!PX.IsFilenameValid(value, true))
        return invalid;
      //2. sub dirs are valid
      var hasValidDirs = value.Split(DirChar).All(name => PX.IsFilenameValid(name));
      if (!hasValidDirs)
        return invalid;

      return null;
    }
  }
}
