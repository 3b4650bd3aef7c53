namespace Dradetor
{
    public partial class Part
    {
        /// <summary>
        /// The legacy part brings a tooling to merge, and this part has none for that machine yet
        /// unless replacing is allowed.
        /// </summary>
        bool CanMergeTooling(Part legacy, bool replaceExisting)
            => !(legacy?.Toolings).IsBlank()
            && (replaceExisting || !Toolings.Any(x => x.MachineID == legacy.Toolings[0].MachineID));
    }
}
