/*
 * Abstract base for laser steps that adds a required LaserPageChanged hook, uses the plain bound
 * as the head bound, and creates LaserCAMSettings for the step on first use.
 */
#nullable disable
namespace Flux
{
  public abstract class LaserStep : CutStep
  {
    private LaserCAMSettings _settings;

    public abstract void LaserPageChanged();

    protected LaserStep(Entity2 ent, CutConfig config)
      : base(ent, config)
    {
    }

    protected LaserStep()
    {
    }

    public override Bound2 HeadBound => this.Bound;

    public LaserCAMSettings Settings
    {
      get
      {
        return this._settings ?? (this._settings = new LaserCAMSettings((CutStep) this));
      }
    }
  }
}
