/*
 * Regrip station view model that applies the component's args to its mechanism through the station
 * item, on creation and on each args change.
 */
namespace Flux
{
    internal class BRegripStnVM : CellComponentVM
    {
        public BRegripStnVM(CellComponent comp) : base(comp)
        {
            OnArgsChanged();
        }

        protected override void OnArgsChanged()
        {
            ((BRegripStn)Comp.Item).ApplyArgs(Mech, Comp.Args);
        }
    }
}
