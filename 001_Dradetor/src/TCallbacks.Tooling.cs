namespace Dradetor {
    public partial class TCallbacks {
        /// <summary>
        /// Runs the change on each selected tooling with its part and machine; true when at least one
        /// tooling was reached.
        /// </summary>
        static bool UpdateToolingStatus(TArgs args, Action<Tooling, Part, Machine> change) {
            bool done = false;
            using var meter = args.Silent ? null : args.ProgressMeter();
            for (int i = 0; i < args.Items.Count; i++) {
                if (meter.IsCancelled()) break;
                meter.ReportOne();
                if (args.Items[i] is not Tooling tooling) continue;
                IVModel vm = args.VMs != null && args.VMs.Count > i ? args.VMs[i] : null;
                var (part, mac) = GetPartAndMachine(tooling, vm);
                if (part == null || mac == null) continue;
                change(tooling, part, mac);
                done = true;
            }
            return done;
        }
    }
}
