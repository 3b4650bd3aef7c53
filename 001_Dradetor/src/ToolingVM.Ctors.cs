namespace Dradetor
{
    public partial class ToolingVM
    {
        /// <summary>The part's tooling for the machine.</summary>
        public ToolingVM(PartVM part, Machine mac)
        {
            Part = part;
            Machine = mac;
        }
    }

    public partial class ToolingGrpVM
    {
        /// <summary>The part's toolings for the machines of one technology.</summary>
        public ToolingGrpVM(PartVM part, List<Machine> machines, ETech tech)
        {
            Part = part;
            Machines = machines;
            Tech = tech;
            Toolings = machines.Select(x => new ToolingVM(part, x)).ToList();
        }
    }
}
