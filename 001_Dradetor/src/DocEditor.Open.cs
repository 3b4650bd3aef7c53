namespace Dradetor
{
  public partial class DocEditor
  {
    /// <summary>
    /// Opens the part's local file: for a MetaCAM cut machine its .pdg in MetaCAM, otherwise its
    /// .fx (the machine's variant when one is given) in Flux.
    /// </summary>
    public bool OpenPart(Machine mac = null)
    {
      var file = mDoc switch
      {
        Part P => P.GetFile(mac),
        Component C => C.GetFile(),
        _ => mDoc.GetFile(),
      };
      return Open(file, mac is CutMachine { IsMCAM: true });
    }

    /// <summary>Opens the layout's local file in MetaCAM when its machine is a MetaCAM one, else in Flux.</summary>
    public bool OpenLayout()
      => Open(mDoc.GetFile(), mDoc is Layout L && Machine.Get(L.MachineID)?.IsMCAM == true);

    bool Open(string file, bool mcam)
    {
      if (!file.IsFile())
        return false;
      var proc = mcam ? MCAM.Exec($"\"{file}\"", out mNewProc, true) : FX.Exec($"\"{file}\"", out mNewProc);
      Wait(proc);
      sLastProcess = proc;
      return proc != null;
    }
  }
}
