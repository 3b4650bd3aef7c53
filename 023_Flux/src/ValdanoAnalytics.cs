/*
 * Builds JSON analytics messages about startup, bend NC generation, laser layout settings, TBS
 * requests, springback changes, user actions, ratings and exceptions, and POSTs each one to a
 * local HTTP endpoint with Basic authentication. Each sender calls BeginMessage, which writes a
 * common header and leaves "message_content" open, appends its own fields, then calls EndMessage,
 * which closes both open levels, serializes and sends. Credentials are loaded once by the static
 * constructor. A WebException while sending sets mError for the rest of the process, and
 * ProgrammingTime, BendCodeGenerated, TBSRequest and SpringbackChanged then return early, while
 * UserAction is gated by FX.ValdanoAnalyticsOn instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Flux;
using Flux.Hex;

namespace Flux
{
    public class ValdanoAnalytics
    {
        public static string Switch = "ValdanoAnalyticsApproval";
        /// <summary>
        /// Settings reported by LaserCodeGenerated; each becomes a dictionary holding the used
        /// value, the name of the level it came from and the factory value.
        /// </summary>
        static readonly SH[] _SettingsToAnalytics =
        {
            SH.WirejointWidth,
            SH.MaxDipIntoSlats,
            SH.MaxMicrojoints,

            SH.ElemSortStart,
            SH.ElemSortDirection,
            SH.ChooseCCBy,
            SH.OpenPlineProcess,
            SH.StitchCutDist,
            SH.ApproachOverCenter,
            SH.CornerDwell,
            SH.CornerDwellTime,
            SH.CornerRoundingTolerance,
            SH.MaxLoopingExtension,
            SH.ScrapGridSize,
            SH.ScrapGridAppLength,

            SH.LaserProcessSeq,
            SH.LaserSeq,
            SH.MovePiercePts,
            SH.MovePiercePtsForTipping,
            SH.MicrojointNestedHoles,
            SH.RouteSmallHoleThreshold,
            SH.OvershootHeight,
            SH.RouteAroundHoles,
            SH.RouteAllowance,
            SH.RouteAllowanceTipping,
            SH.RouteMaxPenalty,
            SH.SlatDistance,
            SH.SupportPinDistance,
            SH.FirstSlatOffset,

            SH.ShtLoadErrorX,
            SH.ShtLoadErrorY,
            SH.ShtLoadErrorAng,
            SH.PartGap,
            SH.NestStartCorner,
            SH.NestInsideHoles,
            SH.SliceSheet,
            SH.SliceSheetXSpacing,
            SH.SliceSheetYSpacing,
            SH.CreateRemnantSheet,
            SH.MinRemnantSheetWidth,
            SH.LayoutNCUnit,

            SH.SlicePierceDistFromPart,
            SH.SliceMeasureDist,
            SH.SliceOvertravel,

            SH.AppLength,
            SH.AppRadius,
            SH.AppAngle,
            SH.ReducedApp,
            SH.DwellAfterApproach,
            SH.PreCutLength,
            SH.BackCutOpenPlines,
            SH.InnerCCW,
            SH.OuterCCW,
            SH.Pierce,
            SH.NoPierceZone,
            SH.MinDistFromAppBaseToCorner,
            SH.NoCornerProcAngle,
            SH.CornerDetours,
            SH.PrePiercePartwise,
            SH.ShowSlatPins,
            SH.ShowSequenceLines,
            SH.FinishRules,
            SH.SlatsAlongX,
            SH.OffsetAlternateSlats,
            SH.SlatsAlongX,
            SH.OpenContourPierce,
            SH.MaxHeadDownTraverseDist,
        };

        /// <summary>
        /// Created once per process and sent as application_instance, as fluxCutSessionGuid and as
        /// the Iris instance argument, so all messages of one run can be grouped.
        /// </summary>
        internal static Guid mGUID = Guid.NewGuid();
        /// <summary>
        /// Set only by EndMessage on a WebException and never cleared.
        /// </summary>
        static bool mError;

        static string mSeparator = "-||-";
        static string mPath = Path.Combine(FX.DataDir, "System", "cred.bin");
        static string mUsername;
        static string mPassword;

        /// <summary>
        /// Each line of the credentials file is split on the separator, and only lines with exactly
        /// three parts whose first part is "Valdano Analytics" are used; a later matching line
        /// overrides an earlier one. If the file is missing, both fields stay null.
        /// </summary>
        static ValdanoAnalytics()
        {
            if (File.Exists(mPath))
            {
                foreach (string kvp in File.ReadAllLines(mPath))
                {
                    string[] parts = kvp.Split(mSeparator);
                    if (parts.Length == 3 && parts[0] == "Valdano Analytics")
                    {
                        mUsername = parts[1];
                        // The password is 16 characters taken at offset 64 of the base64-decoded
                        // third part and then reversed, so the decoded text must be at least 80
                        // characters long for Substring to succeed.
                        mPassword = new String(Encoding.UTF8.GetString(Convert.FromBase64String(parts[2])).Substring(64, 16).Reverse().ToArray());
                    }
                }
            }
        }

        public static void AppStarted()
        {
            // The bend flag is true when bending is licensed or laser is not, which picks "Bend"
            // or "Cut" in the application name.
            var J = BeginMessage("application_startup", Permit.Bend || !Permit.Laser);
            J.Set("ui_language", FX.Env.Language.ToString());
            // Any default unit other than inch is reported as metric.
            J.Set("system_of_units", FX.DefaultUnit == EUnit.Inch ? "inch" : "metric");
            EndMessage(J);
        }

        public static void ProgrammingTime(Part part, int seconds)
        {
            if (mError)
                return;

            var J = BeginMessage("bend_programming_time", true);
            J.Set("part_ID", part.Info.Guid);
            J.Set("time", seconds);
            EndMessage(J);
        }

        public static void BendCodeGenerated(Part part, bool useredited, string ncfile)
        {
            if (mError)
                return;

            var J = BeginMessage("bend_nccode_generated", true);

            J.Set("part_ID", part.Info.Guid);
            J.Set("bending_solution_changed", useredited);

            HashSet<string> deductionTypes = new HashSet<string>();
            BendTech tech = part.BendTech;
            List<BendOp> ops = tech.Ops;
            // With the standard K-factor calculation only "K-Factor" is reported; otherwise each
            // op adds Custom, DIN or FEM, in that priority, and the set removes repeats, so three
            // DIN ops and one custom op yield just DIN and Custom.
            if (tech.BendCalc == StdBendCalc.It)
            {
                deductionTypes.Add("K-Factor");
            }
            else
            {
                foreach (BendOp op in ops)
                {
                    if (op.CustomDeduction)
                        deductionTypes.Add("Custom");
                    else if (op.DINDeduction)
                        deductionTypes.Add("DIN");
                    else
                        deductionTypes.Add("FEM");
                }
            }
            J.Set("deduction_types_used", deductionTypes.ToArray());
            // Requires at least one setup, since First throws on an empty list and nothing in this
            // method catches it.
            J.Set("optimized_by_tso", tech.Setups.First().OptimizeID > 0);

            if (!ncfile.IsBlank())
                J.Set("nccode_extension", Path.GetExtension(ncfile).TrimStart('.'));

            J.PushDict("part_geometry");
            {
                if (!part.Info.SrcFilename.IsBlank())
                {
                    // Lower-cased, so a source file ending in ".STEP" reports "step".
                    string srcExt = Path.GetExtension(part.Info.SrcFilename).TrimStart('.').ToLower();
                    J.Set("file_format_opened", srcExt);
                }

                string assemblyGuid;
                if (part.Info.Dict.TryGetValue("AssemblyGuid", out assemblyGuid))
                {
                    J.Set("assembly_ID", assemblyGuid);
                }

                if (part.Dwg != null)
                {
                    Bound2 b = part.Dwg.PlineBound;
                    J.Set("unfold_width", b.Width.Round(3))
                     .Set("unfold_height", b.Height.Round(3))
                     ;
                }

                if (part.Model != null)
                {
                    Size3 s = part.Model.Bound.Size;
                    J.Set("part_length", s.X.Round(3))
                     .Set("part_width", s.Y.Round(3))
                     .Set("part_height", s.Z.Round(3))
                     ;
                }
            }
            J.Pop();

            J.PushDict("process_data");
            {
                J.Set("setups_count", tech.Setups.Count);
                J.Set("bending_count", ops.Count(a => !a.IsSkipped));
            }
            J.Pop();

            J.PushDict("material_data");
            {
                J.Set("material", part.Info.MatlName);
                J.Set("thickness", part.Info.Thickness);
                J.Set("film", part.Settings.Info.Film);
                J.Set("treatment", part.Settings.Info.Treatment);
                J.Set("surface", part.Settings.Info.Surface);
            }
            J.Pop();

            J.PushDict("machine_type");
            {
                J.Set("machine_type", tech.BMachine.NCName);
            }
            J.Pop();

            J.PushDict("warning_error");
            {
                // Always sent as false here.
                J.Set("warning_error_accepted", false);
                J.Set("warning_count", tech.WarningCount);
                J.Set("error_count", tech.ErrorCount);
                var syserrors = new List<EBStatus>();
                var syswarnings = new List<EBStatus>();

                foreach (BendOp bop in ops)
                {
                    var bopstate = bop.State;
                    // Each of the 64 bits of the op state is tested on its own, and a set bit
                    // counts as an error if it lies in AllErrors, otherwise as a warning if it
                    // lies in AllWarnings, and is ignored if in neither. The same flag on two ops
                    // is listed twice.
                    for (int i = 0; i < 64; i++)
                    {
                        var flag = (EBStatus)(1ul << i);
                        if ((bopstate & flag) == 0)
                            continue;

                        if ((flag & EBStatus.AllErrors) != 0)
                            syserrors.Add(flag);
                        else if ((flag & EBStatus.AllWarnings) != 0)
                            syswarnings.Add(flag);
                    }
                    if (bop.ACB != null)
                    {
                        var actualSpringback = bop.ACB.SpringbackD.Round(2);
                        // When the measured springback, rounded to 2 decimals, differs from a
                        // nonzero TBS value beyond 0.001, a separate springback_changed message is
                        // built and posted at once, before the message being assembled here.
                        if (bop.TBSSpringback != 0 && !actualSpringback.EQ(bop.TBSSpringback, 0.001))
                        {
                            // For hems the die is taken from the prebend op.
                            var BD = (bop.IsHem ? bop.Prebend : bop).UsedDie;
                            // EndTurnAngle is converted to degrees and rounded to 3 decimals; ops
                            // with IsBumping report it whole, all others divide it by BumpSteps.
                            var BA = (bop.IsBumping ? bop.EndTurnAngle.R2D().Round(3) : (bop.EndTurnAngle.R2D().Round(3) / bop.BumpSteps));
                            ValdanoAnalytics.SpringbackChanged(part.Info.Guid, part.Info.Material.TechName, part.Info.Thickness, bop.UsedPunch.Radius,
                                BD.GetVWidth(), BD.GetRadius(), BD.GetAngle(), BA, bop.Kind, TBSBendCalc.Source.Unknown, bop.TBSSpringback, (float)actualSpringback);
                        }
                    }
                }

                // Sorting by enum value makes the lists independent of op order.
                syserrors.Sort();
                syswarnings.Sort();

                J.PushList("warning_messages");
                foreach (var w in syswarnings)
                    J.PushValue(w);
                J.Pop();
                J.PushList("error_messages");
                foreach (var e in syserrors)
                    J.PushValue(e);
                J.Pop();

            }
            J.Pop();

            EndMessage(J);
        }

        public static void LaserCodeGenerated(Layout lay, Guid ncGuid, string ncFilePath)
        {
            #region Iris Startup
            // Iris starts only when enabled, its directory exists and Iris.exe is present there;
            // it runs hidden and receives the analytics endpoint, the version, the session GUID,
            // the NC file and the selector config path. A launch failure is only logged, and
            // analytics continue.
            if (TechnologyAdapter.UseIris && !TechnologyAdapter.IrisPath.IsBlank() && Directory.Exists(TechnologyAdapter.IrisPath))
            {
                try
                {
                    var irisExePath = Path.Combine(TechnologyAdapter.IrisPath, "Iris.exe");
                    var confJsonPath = Path.Combine(TechnologyAdapter.IrisPath, "CutLstSelector.json");
                    if (irisExePath.IsFile())
                    {
                        string parameters = $"--analyticsUri http://localhost:12001 --applicationName \"Flux Cut Standalone\" --applicationVersion {FX.Version} --applicationInstance {mGUID}"
                            + $" \"{ncFilePath}\" \"{confJsonPath}\"";
                        ProcessStartInfo psi = new ProcessStartInfo(irisExePath, parameters);
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.UseShellExecute = true;
                        var irisProcess = System.Diagnostics.Process.Start(psi);
                    }
                }
                catch (Exception exc)
                {
                    FX.Out(EOut.Warning, "Iris launch failed. Error: {0}", exc.Message);
                }
            }
            #endregion

            SheafHolder factorySettings = null;
            try
            {
                // The factory chain (laser page, then laser book, then machine factory defaults,
                // then the machine's parent) is built only when the machine's factory database
                // holds a page with the layout's page Id.
                LaserDBPage factoryPage = LaserDBBook.GetFactoryDB(lay.Config.Machine.IdN)?.Pages.FirstOrDefault(a => a.Id == lay.Config.LaserPage.Id);
                if (factoryPage != null)
                    factorySettings = new SheafHolder("Laser page", factoryPage.SHDict, new SheafHolder("Laser Book", factoryPage.Owner.SHDict, new SheafHolder("Machine", lay.Config.Machine.FactoryDefaults, ((ISheafSite)lay.Config.Machine).SHParent)));

                // Passing false labels the application as Cut.
                var J = BeginMessage("fxcut_settings", false);
                J.Set("fluxCutSessionGuid", mGUID.ToString());
                J.Set("fluxCutLayoutGuid", lay.Guid.ToString());
                J.Set("ncProgramGuid", ncGuid);

                foreach (var name in _SettingsToAnalytics)
                {
                    J.PushDict(name.ToString().PascalToCamelCase());
                    var setting = FindSetting(name, false);
                    WriteSetting("used", setting.Item1, name, ref J);
                    J.Set("source", setting.Item2);
                    // Without a factory chain the used value is repeated as the factory value.
                    if (factorySettings != null)
                        WriteSetting("factory", FindSetting(name, true).Item1, name, ref J);
                    else
                        WriteSetting("factory", setting.Item1, name, ref J);
                    J.Pop();
                }

                EndMessage(J);

            }
            catch (Exception exc)
            {
                FX.Out(EOut.Warning, "Crash when generating analytics data. Error: {0}", exc.Message);
            }

            (object, string) FindSetting(SH name, bool factory)
            {
                // Walks from the layout config, or from the factory chain when asked, up through
                // SHParent and returns the first value found together with that level's SHName.
                // For example, a setting absent from the layout config but present on the laser
                // page reports that page's name as source. If no level holds it, both items are
                // empty strings.
                ISheafSite baz, baz1;
                if (factory == false)
                    baz = baz1 = lay.Config;
                else
                    baz1 = baz = factorySettings;

                var current = baz;

                while (current != null)
                {
                    Dictionary<SH, object> dictionary = current.SHDict;
                    object value;

                    if (dictionary != null && dictionary.TryGetValue(name, out value))
                        return (value, current.SHName);

                    current = current.SHParent;
                }

                return ("", "");
            }

            static void WriteSetting(string key, object value, SH sh, ref JDoc J)
            {
                // FinishRules arrays become a list of dictionaries with width and height rounded
                // to 1 decimal; every other value is written under the key as it is.
                if (sh == SH.FinishRules && value is FinishRule[] frs)
                {
                    J.PushList(key);
                    foreach (var fr in frs)
                    {
                        J.PushDict();
                        J.Set("disabled", fr.Disabled);
                        J.Set("contour", fr.ContFlags);
                        J.Set("contourWidth", Math.Round(fr.Size.X, 1));
                        J.Set("contourHeight", Math.Round(fr.Size.Y, 1));
                        J.Set("action", fr.Action);
                        J.Pop();
                    }
                    J.Pop();
                }
                else
                {
                    J.Set(key, value);
                }
            }
        }

        public static void TBSRequest(Guid partid, string material, double thickness, double punchR, double dieV, double dieR, double dieA, double bendAngle, EBendKind kind, TBSBendCalc.Source type)
        {
            if (mError)
                return;

            var J = BeginMessage("tbs_request", true);

            BuildPartMessageBody(J, partid, material, thickness, punchR, dieV, dieR, dieA, bendAngle, kind, type);

            EndMessage(J);
        }

        /// <summary>
        /// Called only from BendCodeGenerated when a measured springback departs from the TBS
        /// value.
        /// </summary>
        static void SpringbackChanged(Guid partid, string material, double thickness, double punchR, double dieV, double dieR, double dieA, double bendAngle, EBendKind kind, TBSBendCalc.Source type, float tbsSpringback, float customSpringback)
        {
            if (mError)
                return;

            var J = BeginMessage("springback_changed", true);

            BuildPartMessageBody(J, partid, material, thickness, punchR, dieV, dieR, dieA, bendAngle, kind, type);
            J.Set("tbs_springback", tbsSpringback);
            J.Set("custom_springback", customSpringback);

            EndMessage(J);
        }

        static void BuildPartMessageBody(JDoc J, Guid partid, string material, double thickness, double punchR, double dieV,
                                         double dieR, double dieA, double bendAngle, EBendKind kind, TBSBendCalc.Source type)
        {
            J.Set("part_ID", partid);
            // Only the thickness is rounded, to 3 decimals; the tool dimensions and angle are sent
            // as passed.
            J.Set("material", material)
             .Set("sheet_thickness", thickness.Round(3));
            J.Set("punch_radius", punchR);
            J.Set("die_vwidth", dieV)
             .Set("die_radius", dieR)
             .Set("die_angle", dieA);
            J.Set("bend_angle", bendAngle)
             .Set("bend_type", kind);
            J.Set("deduction_type", type);
        }

        /// <summary>
        /// Member names are sent verbatim as action_id, so renaming one changes what is reported.
        /// </summary>
        public enum EUserAction
        {
            moveApproach,
            addMicrojoint,
            removeMicrojoint,
            manualMicrojoint,
            sequenceChanged,
            mjWidthChanged,
            njStabilityChanged
        }

        /// <summary>
        /// Member names are sent verbatim as feedback_smiley.
        /// </summary>
        public enum EUserRating
        {
            VerySatisfied,
            Satisfied,
            Dissatisfied,
            VeryDissatisfied
        }

        public static void UserAction(EUserAction action, Layout layout, double timeInSec = 0)
        {
            if (!FX.ValdanoAnalyticsOn)
                return;

            var J = BeginMessage("action_executed_by_user", false);
            J.Set("fluxCutSessionGuid", mGUID.ToString());
            // A null layout is reported as the empty Guid.
            J.Set("fluxCutLayoutGuid", (layout?.Guid ?? Guid.Empty).ToString());
            J.Set("action_id", action.ToString());

            J.PushDict("action");
            {
                J.Set("display_name", action.XL());
                // Processing time is included only when positive, rounded to 2 decimals.
                if (timeInSec > 0)
                    J.Set("processing_time", Math.Round(timeInSec, 2));
            }
            J.Pop();
            EndMessage(J);
        }

        public static void UserRating(EUserRating rating, string feedback, bool bend)
        {
            var J = BeginMessage("feedback_message", bend);
            J.Set("feedback_smiley", rating.ToString());
            // A null feedback is sent as an empty string.
            J.Set("feedback_description", feedback ?? "");
            EndMessage(J);
        }

        public static void Exception(Exception ex, string s = null)
        {
            var J = BeginMessage("exception", Permit.Bend || !Permit.Laser);
            J.Set("exception_typ", ex.GetType().Name);
            J.Set("exception_message", ex.Message);
            // A supplied string replaces the exception's own stack trace.
            J.Set("exception_stacktrace", s ?? ex.StackTrace);
            J.Set("exception_inner", ex.InnerException);
            EndMessage(J);
        }

        /// <summary>
        /// Opens the root object and the "message_content" dictionary and returns with both still
        /// open; the license block is added only for the Boost flavor or with ValdanoTZLaser and is
        /// closed at once. For example, bend true outside Boost gives "Flux Bend Standalone". Every
        /// call must be paired with EndMessage, and any Push a caller makes must be matched by its
        /// own Pop.
        /// </summary>
        static JDoc BeginMessage(string type, bool bend = true)
        {
            var J = JDoc.Make();

            J.Push();
            {
                J.Set("application_name", "Flux " + (bend ? "Bend " : "Cut ") + (Permit.Flavor == EFlavor.Boost ? "Boost" : "Standalone"));
                J.Set("application_version", FX.Version);
                J.Set("application_instance", mGUID);
                J.Set("message_type", type);

                J.PushDict("message_content");
                {
                    if (Permit.Flavor == EFlavor.Boost || Permit.ValdanoTZLaser)
                    {
                        J.PushDict("Common");
                        {
                            J.Set("LicenseContainerSerial", Permit.CMContainerSerial);
                            J.Set("LicenseType", Permit.CMLicenseType);
                        }
                        J.Pop(); // "Common"
                    }
                }
                // "message_content" stays open so that calling methods can append to it directly
            }
            return J;
        }

        static void EndMessage(JDoc J)
        {
            // These two Pops close exactly the two levels BeginMessage left open, so an unmatched
            // Push in a sender would shift which levels get closed.
            J.Pop(); // "message_content"
            J.Pop();

            string body = J.ToString();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://localhost:12001/api/message");
                req.ContentType = "application/json";
                req.Method = "POST";
                // Missing credentials throw inside the try; the exception is logged, but since it
                // is not a WebException mError stays false, and every later message tries again.
                if (mUsername.IsBlank() || mPassword.IsBlank())
                    throw new ArgumentNullException("No Valdano Analytics credentials found");
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(mUsername + ":" + mPassword));
                req.Headers.Add("Authorization", "Basic " + credentials);

                using (var streamWriter = new StreamWriter(req.GetRequestStream()))
                {
                    streamWriter.Write(body);
                }
                // The response body is read in full and discarded, and an error status from
                // GetResponse surfaces as a WebException.
                var httpResponse = (HttpWebResponse)req.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }
                Log.OutL("ValdanoAnalytics OK");
            }
            catch (Exception exception)
            {
                // Only network-level failures disable the gated senders, and they stay disabled
                // until the process restarts.
                if (exception is WebException)
                    mError = true;
                Log.OutL("ValdanoAnalytics error: {0}", exception);
            }
        }
    }
}
