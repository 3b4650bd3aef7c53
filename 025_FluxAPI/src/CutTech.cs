/*
 * Pairs a FlatTech with the part that owns it, giving access to that part's cut steps, tooling and
 * single-part layouts. ProcessingTime and Status each build a new Flux.Layout from the part on
 * every call, so repeated reads repeat that work.
 */
namespace Flux.API
{
  public class CutTech : IStepCollection
  {
    internal readonly FlatTech Q2;
    internal readonly Flux.Part mPart;

    internal CutTech(FlatTech tech, Flux.Part part) : base(tech)
    {
      Q2 = tech;
      mPart = part;
    }

    public double ProcessingTime
    {
      get
      {
        // Only the first placed part's processing time is read from this temporary layout.
        var lay = new Flux.Layout(mPart, true);
        return lay.Parts[0].ProcessingTime;
      }
    }

    public Part Part => Part.Wrap(mPart);
    public ECutStatus Status => (ECutStatus)new Flux.Layout(mPart, true).GetWarnings();

    public NestJob CreateJob() => NestJob.Wrap(new Flux.NestJob(mPart));

    public Layout CreateSingletonLayout(NestSheet sheet = null)
    {
      if (sheet != null)
      {
        // Copies the sheet's size, margin and grain into the QNest settings before the layout is
        // built; with no sheet those settings are left as they are.
        var settings = Q2.Config.Settings.QNest;
        settings.SheetSize = sheet.Size.Q;
        settings.SheetMargin = sheet.Margin.Q;
        settings.SheetGrain = (Flux.EGrain)sheet.Grain;
      }

      return new Layout(new Flux.Layout(mPart, true));
    }

    public EResult DoCutTooling(EDoFlags flags) => (EResult)mPart.DoCutTooling((Flux.EDoFlags)flags);

    // For debug, to inspect technology if it produce unwanted result or a crash.
    public void SaveFx(Stream stm)
    {
      // The drawing link is removed before serializing and restored afterwards from mPart.Dwg.
      Q2.DelinkDwg();
      stm.SaveFXObject(Q2);
      Q2.RelinkDwg(mPart.Dwg);
    }
  }
}
