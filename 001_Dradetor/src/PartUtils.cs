using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Flux.API;
using MetaCAMLib;
using S   = System.Int16;   // Should be ushort corresponding to XStateEnum
using E   = System.Int16;   // Should be ushort corresponding to XErrorEnum
using St  = System.Int16;   // Should be sbyte corresponding to ToolingStatus

namespace Dradetor
{

  public static partial class PartUtils
  {
    /// <summary>Clear part's status on a machine.</summary>
    public static void ClearToolingStatus (this Part part, NCMachine mac)
    {
      // Each machine owns two bits of the long. StatusBit values of 32 or more would shift past 64
      // bits, so those machines are left untouched.
      if (part == null || mac == null) return;
      if (mac.StatusBit < 32)           // Just a safeguard
        part.ToolingStatus &= ~mac.StatusMask;
    }

    /// <summary>Get part's status on a machine.</summary>
    public static St GetToolingStatus(this Part part, NCMachine mac)
    {
      // A missing part or machine reads as status 0.
      if (mac != null && part != null)
        return part.ToolingStatus.GetToolingStatus(mac.StatusBit);
      return 0;
    }

    /// <summary>Get tooling status of a part, extracted from a long using nBit.</summary>
    /// <param name="status">Status stored in Part.ToolingStatus.</param>
    /// <param name="nBit">StatusBit to extract.</param>
    public static St GetToolingStatus(this long status, int nBit)
      => (St)((status >> (nBit << 1)) & 3);

    /// <summary>True if part tooling is suppressed by user.</summary>
    /// <remarks>Must match with BendTooling.CalcFeasibility</remarks>
    public static bool IsUserSuppressed(this Tooling tooling)
      => (XStateEnum)tooling.StateID == XStateEnum.Stopped &&
         (XErrorEnum)tooling.ErrorCode == XErrorEnum.Suppressed;
    #region GetCAM/FX

    /// <summary>Get Machine specific data from PDG if exists, else from file.</summary>
    public static object GetCAMPart(this TArgs args, Part P, Machine mac = null)
    {
      // MCAM cut machines take their part data from args only and never fall back to a file.
      if ((mac is CutMachine) == true && mac.IsMCAM)
        return args.GetMCAMPart(mac);

      // Part data already present in args wins over the cached file for this machine.
      var part = args.Get<Flux.API.Part>();
      part ??= P.GetFPart(mac);
      return part;
    }

    /// <summary>Get machine specific file (different from P.FXID in case of LS2).</summary>
    public static Flux.API.Part GetFPart(this Part P, Machine mac = null)
    {
      // An empty or missing stream gives null rather than a parse attempt.
      using var s = PX.OpenRead(Local.GetFile(P, mac));
      if (s == null || s.Length == 0)
        return null;
      return Flux.API.Part.LoadFX(s);
    }

    /// <summary><see cref="GetFPart(Part, Machine)"/> for a component.</summary>
    public static Flux.API.Part GetFPart(this Component C)
    {
      using var s = PX.OpenRead(Local.GetFile(C, C.FXUrl()));
      if (s == null || s.Length == 0)
        return null;
      return Flux.API.Part.LoadFX(s);
    }

    /// <summary>Get machine specific data from layout.</summary>
    public static object GetCAMLayout(this TArgs args, Layout L, Machine mac = null)
    {
      mac ??= Machine.Get(L.MachineID);
      if (mac == null)
        return null;

      if (mac.IsMCAM)
        return args.Get<IaLayout>();
      return args.Get<Flux.API.Layout>();
    }

    /// <summary>Gets MCAM part from args/MOC.</summary>
    public static IaPart GetMCAMPart(this TArgs args, Machine mac = null)
    {
      return args.Get<IaPart>();
    }
    #endregion

    #region Misc
    /// <summary>
    /// Set or clear misc value for the part.
    /// </summary>
    /// <param name="part">Part to set misc field.</param>
    /// <param name="key">Key to set.</param>
    /// <param name="value">Value for key.</param>
    /// <param name="allKeys">
    /// The collection of payup fields to check. The mathced keys will be revmoved before setting the new value.
    /// </param>
    public static void SetMisc(this Part part, string key, object value, IEnumerable<string> allKeys)
    {
      // A new dictionary matches keys case-insensitively. The allKeys removal only runs on an
      // existing dictionary, because a fresh one has nothing to remove.
      if (part.MiscFields == null)
        part.MiscFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      else if (allKeys != null) // Ensure only key is left behind
        allKeys.ForEach(x => part.MiscFields.Remove(x));

      // A blank key or a null value only clears the other keys, so this call can be used to remove
      // a value.
      if (key.IsBlank() || value == null)
        return;
      part.MiscFields[key] = value;
    }
    #endregion
    #region Tooling

    /// <summary>Sets tooling status for <paramref name="part"/>/mac. </summary>
    /// <param name="part">Part to update.</param>
    /// <param name="mac">CNC Machine. Nothing done if null.</param>
    /// <param name="status">Status to set.</param>
    /// <remarks>Call <see cref="PartExtensions.UpdateFeasibility"/> after if <paramref name="status"/> is -ve</remarks>
    public static void SetToolingStatus(this Part part, NCMachine mac, St status)
    {
      // The 2-bit field sits at bit StatusBit*2. For example, StatusBit 31 uses bits 62-63, and
      // anything higher would overflow the long.
      if (mac == null || mac.StatusBit > 31)
        return;
      // Positive statuses replace this machine's two bits. For example, status 2 with
      // StatusBit 3 gives 2 << 6 = 0x80. Zero or negative clears the field.
      long macflag = (long)status;
      if (macflag > 0)
        part.ToolingStatus = (part.ToolingStatus & ~mac.StatusMask) | ((macflag << (mac.StatusBit << 1)) & mac.StatusMask);
      else
        part.ToolingStatus &= ~mac.StatusMask;
    }

    /// <summary>Set part status and update the tooling against the machine.</summary>
    /// <param name="part">Part to change.</param>
    /// <param name="mac">Machine for which to set.</param>
    /// <param name="st">Tooling status and error codes to set.</param>
    /// <param name="ignoreerrors">On ERunOut manual loop, ignore errors.</param>
    /// <param name="updateFeasibility">Call <see cref="PartUtils.PartExtensions.UpdateFeasibility"/> if true.</param>
    /// <param name="updateAuthorTS">Update author info on tooling change.</param>
    public static void SetToolingStatus(this Part  part,
                                        NCMachine mac,
                                       (St S, S State, E Error) st,
                                        bool ignoreerrors,
                                        bool updateFeasibility,
                                        bool updateAuthorTS = false)
    {
      (St Status, S State, E Error) = st;
      // A negative status is resolved here: no error means Planned, any error means Failed.
      if (Status < 0)
        Status = (Error == 0) ? (St)ToolStatus.Planned : (St) ToolStatus.Failed;

      // This overrides both the resolved status and the state, but the error code is still passed
      // to the tooling.
      if (ignoreerrors)
      {
        Status = (St)ToolStatus.OK;
        State = (S)XStateEnum.Completed;
      }

      // The part's bits must be set first, because GetFeasibility below reads them.
      part.SetToolingStatus(mac, Status);
      // With no toolings, only the bit field changes, and feasibility and author info are not
      // updated.
      if (part.Toolings.Count > 0)
      {
        var tooling = part.Toolings.FirstOrDefault(x => x.MachineID == mac.ID);
        if (tooling != null)
        {
          tooling.Status = Status;
          tooling.SetState(State, Error);
        }

        if (updateFeasibility)
        { // Part's tooling status has already been set
          var fe = GetFeasibility(part, false);

          // The feasibility code is also stored as the part's state with error 0.
          part.Feasible = fe == S.PartOK;
          part.SetState((S)fe, 0);
        }

        // Author stamps are only written when a tooling for this machine exists.
        if (updateAuthorTS && tooling != null)
        {
          tooling.TSModified = DB.TSNow;
          tooling.AuthorName = DB.UserName;
        }
      }
    }

    /// <summary>Converts input string to an integal tuple.</summary>
    public static (St S, S State, E Error) Parse(this (St S, S State, E Error) st, string str)
    {
      if (str.IsBlank())
        return st;

      var items = str.SplitCSV();
      // Input must have exactly three CSV fields, otherwise st is returned unchanged. Each field
      // that fails to parse keeps its previous value.
      if (items.Length == 3)
      {
        if (St.TryParse(items[0], out short status))
          st.S = (St)status;
        if (S.TryParse(items[1], out short state))
          st.State = (S)state;
        if (E.TryParse(items[2], out short error))
          st.Error = (E)error;
      }
      return st;
    }
    #endregion

    #region Other Extension methods
    /// <summary>True if part can be bent and has further bends.</summary>
    /// <remarks>Similar implementation in UI.Part VM.</remarks>
    public static bool CanBendTool(this Part part)
    {
      if (!Lic.Bending)
        return false;
      var bc = part.BendCount;
      // A bend-suppressed part counts as having no bends, whatever BendCount holds.
      if (part.GetFlag(EFlag.BendSuppressed))
        bc = 0;
      return bc > 0;
    }

    /// <summary>True if part can be cut, and part isn't cutsuppressed.</summary>
    public static bool CanCutTool(this Part part)
    {
      if (!Lic.Cutting)
        return false;
      return !part.GetFlag(EFlag.CutSuppressed);
    }
    #endregion

    #region Part Extension methods
    /// <summary>
    /// Saves part and updates Dradetor DB with the FX data
    /// </summary>
    public static void SaveFX(this Part P, Flux.API.Part part, Machine mac = null, bool nothumb = true)
    {
      // MCAM machines keep no FX data, so nothing is saved for them.
      if (part == null || mac?.IsMCAM == true)
        return;
      using var ms = new MemoryStream();
      // Machine-specific saves always use NoThumbnail alone, which replaces SaveLast and the
      // nothumb choice.
      var esave = ESaveFX.SaveLast;
      if (nothumb)
        esave |= ESaveFX.NoThumbnail;
      if (mac != null)
        esave = ESaveFX.NoThumbnail;
      part.SaveFX(ms, esave);
      DB.Save(P, ms.ToArray(), P.FXUrl(mac));
    }

    internal static string PDGUrl(this Part _, int macid) => macid + ".pdg";
    internal static string ICUrl(this Part _, int macid) => macid + ".ic";
    #endregion
    #region DocUtils

    /// <summary>Opens the document in FX and/or MCAM.</summary>
    public static bool Open(this Part part, Machine mac)
    {
      using var ed = new DocEditor(part);
      return ed.OpenPart(mac);
    }

    /// <summary>Resets mychache for the file. Used in Part Editor mainly to show if .fx file update is in use.</summary>
    public static byte[] ResetThumbnail(this Document doc)
    {
      static byte[] MakeGarnishThumbnail(Guid uid)
      {
        var ga = Flux.API.Garnish.All.FirstOrDefault(x => x.GUID == uid);
        return ga == null ? null : FX.MakeThumbnail(ga, 45.0, 80);
      }
      byte[] thumbnail = null;

      // Without GL no thumbnail is made and the stored one in the DB is left as it is.
      if (!FX.HasGL)
        return thumbnail;

      switch (doc)
      {
        case Component C: thumbnail = C.GetFPart()?.MakeThumbnail(); break;
        case Part P: thumbnail = P.GetFPart()?.MakeThumbnail(); break;
        case null: break;
        default:
          // Other documents only get a thumbnail for .COMP and .FORM extensions. The comparison is
          // case-insensitive because of ToUpper.
          var fname = doc.Name.GetPathExtn().ToUpper();
          if (fname == ".COMP" || fname == ".FORM")
            thumbnail = MakeGarnishThumbnail(doc.UID);
          break;
      }

      // A null thumbnail never overwrites the stored one.
      if (thumbnail != null)
        DB.SetThumbnail(doc, thumbnail);
      return thumbnail;
    }
    #endregion
  }
}
