using Flux.API;
using Microsoft.Win32;
using System.Linq;
using System.Windows;

namespace Dradetor {
    /// <summary> Some defined callbacks for Dradetor's work with the library. </summary>
    [TCallback]
    public partial class TCallbacks {

        #region Called Via TEngine Libray FileOps Like Open, View, Export.
        //Export data to the files, directly. 
        [TCallback(T.ExportPartOutputs)]
        [TCallback(T.ExportToolingOutputs)]
        public static bool DoExportOutputs(TArgs args) {
            var set = PX.Settings; if (!set.IsToolingOutputEnabled()) return false; //Not enabled
            // Part export needs the Part profile and tooling export needs a Tooling item; any
            // other pairing is refused before checking ApplyNow.
            bool ok = ((args.TId == T.ExportPartOutputs) && (args.Item.ProfileID == P.Part)) || ((args.TId == T.ExportToolingOutputs) && args.Item is Tooling);
            if (!ok) return false; if (!args.ApplyNow) return ok; //No apply, can we?
            using var meter = args.ProgressMeter();
            for (int i = 0; i < args.Items.Count; i++) { //Export everything that can be exported
                IWorkItem it = args.Items[i]; if (meter.IsCancelled()) return false;
                // VMs may be missing or shorter than Items, so the view model is taken only when
                // one exists at the same index.
                IVModel vm = args.VMs != null && args.VMs.Count > i ? args.VMs[i] : null; //Possible to have ViewModel
                if (it is Part part) {
                    foreach (var t in part.Toolings) {
                        var M = Machine.Get(t.MachineID); bool check = t.StateID == S.Valid;
                        // Output files of toolings not in the Valid state are deleted so stale
                        // files are not left behind.
                        if (!check) { StringExtensions.DeletePath(Local.GetFile(part, M)); continue; /* Delete output of an invalid tool */ }
                        if (t.ProfileID == P.C) { //Export CutParts
                            string path = Local.GetFile(part, M); PEngine.ExportCutTooling(part, M as CutMachine, path, t); continue;
                        } else if (t.ProfileID == P.B) { //Export BendParts
                            var PQ = part.GetFPart(M); PEngine.ExportBendTooling(part, PQ, M as BendMachine, t, set.Bend);
                        }
                    }
                } else if (it is Tooling tooling) ok = ExportToolingOutputs(tooling, vm);
            }
            if (ok) PX.Out(EOut._Short, Str.OutputsExported);
            return ok;
        }

        [TCallback(T.View)]
        [TCallback(T.Checkout)]
        [TCallback(T.ViewReport)]
        public static bool DoOpen(TArgs args) {
            if (args.Items.FirstOrDefault() == null) return false;
            // The view model is preferred over the item as the edit target when both are present.
            bool ok = true; object targ = (object)args.VM ?? args.Item; IReportMaker[] all = null;
            if (args.TId == T.ViewReport) {
                all = Hub.GetReportMakers(args.Item)?.ToArray();
                ok = !all.IsBlank();
            }

            // Without ApplyNow this only reports availability; for Checkout it may also relabel
            // the action as Edit.
            if (!args.ApplyNow) { //If cannot write to it... no edit
                if (args.TId == T.Checkout) {
                    if ((targ as ToolingVM) is ToolingVM tvm && !DB.CanReadWrite(tvm.Part.Item, false)) //Not a valid part to checkout if this is the case
                        return false;
                    if (Hub.CanEdit(targ)) args.FName = XLator.XL(Str.Edit);
                } return ok;
            }

            for (int i = 0; i < args.Items.Count; i++) {
                var it = args.Items[i]; targ = it; if (args.VMs?.Count > i) targ = args.VMs[i];
                // A null view model at this index falls back to the work item itself.
                if (targ.IsNull()) targ = it; //Special case for none... cannot apply at time of saving
                bool edit = true;
                if (args.TId == T.ViewReport) {
                    all = Hub.GetReportMakers(it)?.ToArray();
                    if (!all.IsBlank()) {
                        string file = PEngine.MakeReport(all.FirstOrDefault(), targ, Hub.Modifiers.HasFlag(EModifiers.Ctrl));
                        // The short pause after opening each report spaces out shell launches when
                        // several items are selected.
                        if (file.IsFile() && args.Silent == false) { BA.ShellExec(file); System.Threading.Thread.Sleep(250); } //Open the file
                    }
                } else {
                    if (args.TId == T.Checkout) {
                        // A supplied message avoids building one from the part or machine below.
                        args.TryGet<string>(T.Checkout, out var msg); //Can be done before editing... improves responsiveness if present
                        edit = DB.Checkout(it, msg ?? XLator.XL(Str.CheckedOutForEditing));
                        if (edit) {
                            Part part = null;
                            if (targ is ToolingVM tm) { part = tm.Part.Item; msg ??= tm.Title; } else if (targ is Tooling t) {
                                part = args.Get<Part>(); if (part?.ID != t.PartID) part = null;
                                part ??= DB.FetchOne<Part>(t.PartID);
                                // A part from the arguments is used only when its ID matches the
                                // tooling's part, otherwise it is loaded from the database.
                                if (msg == null && part != null) msg = part.Name + " (" + XLator.XL(Machine.Get(t.MachineID)) + ")";
                            }
                            if (part != null) {
                                // The owning part is checked out too, so the tooling and its part
                                // are edited together.
                                if (DB.Checkout(part, msg ?? XLator.XL(Str.EditingTooling, part.Name))) (targ as ToolingVM)?.Part.Refresh();
                            }
                        }
                        ok |= edit;
                    }
                    if (edit) Hub.Edit(targ, args.TId == T.View ? EditOption.View : default);
                }
            } return args.TId != T.View && args.TId != T.ViewReport && ok;
        }

        //Called by the 'Check' button to add status to a tooling
        [TCallback(T.IgnoreToolingError)]
        [TCallback(T.CheckTooling)]
        public static bool DoUpdateToolingStatus(TArgs args) {
            bool validate = args.Item is Tooling;
            // Check is offered only for Valid or Outdated toolings; Ignore is always offered for a
            // tooling.
            if (!validate) return false; if (!args.ApplyNow) return args.TId != T.CheckTooling || (args.Item.StateID == S.Valid || args.Item.StateID == S.Outdated);
            bool ignoreerrors = args.TId == T.IgnoreToolingError;
            return UpdateToolingStatus(args, (tooling, part, mac) => {
                var (status, state, error) = (tooling.Status, tooling.StateID, tooling.ErrorCode);
                // Ignoring errors keeps the current status triple and skips the error check.
                if (!ignoreerrors) (status, state, error) = PEngine.CheckForErrors(part, args.GetCAMPart(part, mac), mac);
                PartUtils.SetToolingStatus(part, mac as NCMachine, (status, state, error), ignoreerrors, true);
                // A sketched part needs its flat correction applied when errors are ignored.
                if (part.StateID == S.Sketched && ignoreerrors) PEngine.ApplyFlatCorrection(part, part.GetFPart(mac), tooling); //Corrections must be applied
            });
        }

        // Suppress ot unsuppress a tooling
        [TCallback(T.SuppressTooling)]
        [TCallback(T.UnsuppressTooling)]
        public static bool DoSuppressUnsuppress(TArgs args) {
            bool validate = args.Item is Tooling;
            if (!validate) return false; if (!args.ApplyNow) {
                // Items with a default state have no database match, so the whole selection is
                // refused.
                if (args.Items.Any(x => (x.StateID == default))) return false; //Not possible... no match in DB...
                if (args.TId == T.UnsuppressTooling) { //This selection menu always unsuppresses
                    return args.Items.All(x => x.ErrorCode == E.Suppressed);
                } else {//This selection menu always suppresses
                    if (args.Items.OfType<Tooling>().Any(x => x.Status == default)) return false; //Must be currently either_valid or invalid
                    return true;
                }
            }
            return UpdateToolingStatus(args, (tooling, part, mac) => {
                var (status, state, error) = (tooling.Status, tooling.StateID, tooling.ErrorCode);
                if (args.TId == T.UnsuppressTooling) { //Not suppressed... but we were stupid when orgstatus wasn't always used.
                    // Without a recorded original status the state is recomputed; otherwise it is
                    // restored from the record, which is then cleared.
                    if (StringExtensions.IsBlank(tooling.OrgStatus)) (status, state, error) = PEngine.CheckForErrors(part, args.GetCAMPart(part, mac), mac);
                    else (status, state, error) = PartUtils.Parse((status, state, error), tooling.OrgStatus);
                    tooling.OrgStatus = null;
                } else { //Record and suppress
                    // The original status is recorded only once, so suppressing twice keeps the
                    // first record.
                    if (StringExtensions.IsBlank(tooling.OrgStatus)) tooling.OrgStatus = PartUtils.ToS((status, state, error));
                    (status, state, error) = (St.Unknown, S.Suppressed, E.Suppressed);
                }
                PartUtils.SetToolingStatus(part, mac as NCMachine, (status, state, error), false, true, true);
            });
        }
        #endregion

        //Run Callbacks... not supported in PartsVBase
        public static bool DoRunPartSettings(PartVM vm) {
            var (P, Fpart) = (vm.Item, vm.LoadFX()); if (Fpart == null) return false;
            // A grain of 0 removes the key instead of storing "0".
            if (P.Grain == 0) Fpart.Info.Dict.Remove("Grain"); else Fpart.Info.Dict["Grain"] = P.Grain.ToString();
            // A null customer is replaced by an empty string on the part as well.
            Fpart.Info.Dict["Customer"] = P.Customer ?? (P.Customer = ""); 
            if (!Fpart.RunSettings()) return false;
            P.Customer = Fpart.Info.Customer; PartUtils.SaveFX(P, Fpart); P.Grain = (Flux.EGrain)(byte)Fpart.Info.Grain;
            // Always false, though the part's settings were saved through SaveFX above.
            return false; //Don't save... as there are no changes...
        }

        //Get a part related to an item IWorkItem... if present
        public static (Part, Machine) GetPartAndMachine(IWorkItem item, IVModel vm) {
            Part part = null; Machine mac = null;
            if (item is not Tooling T) return (part, mac);
            if (vm is ToolingVM TVM) {
                part = TVM.Part.Item;
                mac = TVM.Machine;
            } else {
                // Without a tooling view model the part is loaded from the database and the
                // machine looked up by ID.
                part = DB.Load<Part>(T.PartID, -1);
                mac = Machine.Get(T.MachineID);
            }
            return (part, mac);
        }

        //Export the previously exported output for the tooling only (it should already be from a part anyway)
        static bool ExportToolingOutputs(Tooling t, IVModel vm) {
            var (part, mac) = GetPartAndMachine(t, vm);
            return ExportToolingOutputs(t, part, mac);
        }

        static bool ExportToolingOutputs(Tooling t, Part p, Machine mac) {
            // A null machine does not stop the export; only a missing tooling or part does.
            if (t == null || p == null) return false;
            if (t.ProfileID == P.C) {//Export CutParts
                PEngine.ExportCutTooling(p, mac as CutMachine, Local.GetFile(p, mac), t);
            } else if (t.ProfileID == P.B) {//Export BendParts
                var PQ = p.GetFPart(mac);
                PEngine.ExportBendTooling(p, PQ, mac as BendMachine, t, PX.Settings.Bend);
            }
            return true;
        }
    }
}
