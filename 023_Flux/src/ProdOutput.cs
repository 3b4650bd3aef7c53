using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Flux
{
    /// <summary>
    /// Describes one generated artifact (NC code, fold code, layout code or report), together with
    /// its output path and status. The static methods produce these files.
    /// </summary>
    public class ProgOutput
    {
        public enum EStatus
        {
            OK,
            TemplateMissing,
            TemplateDamaged,
            CodeGenError,
            OutputDirBad,
        }
        public enum EKind
        {
            DummyNCCode, BendCode, LayoutCode, FoldCode, TrimCode, Report, Timestudy, AnyNCCode, FXPart, BendAdapt,
            // Names the workflow panel uses for the kinds above
            Code = LayoutCode, CodeXML = FoldCode, LayoutReport = Report, BendReport = Report, FoldReport = Report, Times = Timestudy,
        }

        public readonly EKind Kind;                 // What kind of program/report is this?
        /// <summary>
        /// For multi-NC parts this is the code file that was actually written. For reports, the
        /// extension is added during rendering.
        /// </summary>
        public string OutputFile;                   // Name of the NC code file/report file; can be a directory!
        public Part Part;                           // Attached bend part (for single-part output)
        public Layout Layout;                       // Attached layout (for NC Code or Nest reports)
        public EStatus Status;                      // Did we encounter an error during code generation?
        public string TemplateFile;                 // Path to the template file that was used to form productin code

        public ProgOutput(EKind kind) { Kind = kind; }


        //----------------------------------
        // HTML/PDF reports
        //

        public static ProgOutput GenReportCore(Dictionary<string, object> source, ProgOutput po, Sheaf.ERepFormat format)
        {
            // Shop floor only supports PDF output
            if (Permit.ShopFloor)
                format = Sheaf.ERepFormat.PDF;

            Hub.APIWrapper.Invoke(source);

            // Now produce the report
            // ----------------------------------------------

            // Prefer a language-specific template, fall back to the plain one
            string tf = po.TemplateFile;
            // If there is no dot, dotpos is 0 and the language tag is put in front. For example
            // "rep.xml" becomes "rep.de.xml", while "rep" becomes ".derep".
            int dotpos = Math.Max(tf.LastIndexOf('.'), 0);
            string tf2 = tf[..dotpos] + "." + FX.Env.Language + tf[dotpos..];

            // The language-specific template is tried first. The plain template is used only when
            // that load returns null.
            Report rep = Report.Load(tf2) ?? Report.Load(tf);
            if (rep is null)
            {
                FX.Out(EOut.Error, 1192.XL(tf));
                po.Status = EStatus.TemplateMissing;
                return po;
            }

            // Render parameters
            rep.View = Report.EView.Render;
            rep.Source = source;

            // Make sure output directory exists
            string outdir = Path.GetDirectoryName(po.OutputFile);
            try
            {
                Directory.CreateDirectory(outdir);
            }
            catch
            {
                FX.Out(EOut.Error, 728, outdir);
                po.Status = EStatus.OutputDirBad;
                return po;
            }

            try
            {
                if (format == Sheaf.ERepFormat.PDF)
                {
                    // The extension is appended and never replaced, so OutputFile is expected to
                    // arrive without one.
                    po.OutputFile += ".pdf";
                    using PDFWriter writer = new(po.OutputFile);
                    rep.Render(writer);
                }
                else
                {
                    po.OutputFile += ".html";
                    using HTMLWriter writer = new(po.OutputFile);
                    rep.Render(writer);
                }
            }
            catch (Exception exc) { FX.Out(EOut.Error, 576, Path.GetFileName(po.OutputFile), exc.Message); }

            // Set success flag for further processing
            po.Status = ProgOutput.EStatus.OK;
            return po;
        }

        public static ProgOutput GenBendReport(Part part, int ncIndex, string outputOverride = null, Sheaf.ERepFormat? formatOverride = null)
        {
            part.BendTech.CheckSTL();
            part.DoUnfold(EDoFlags.Default);    // need to have all details present for rendering
            // ncIndex may be -1 (no NC suffix). Math.Max clamps it to 0 wherever it is used as an
            // offset.
            part.BendTech.NCIndex = ncIndex;    // Bend report lists NC code file, difjers from file to file

            BendOutputSettings bs = part.BendTech.Settings.Outputs;

            BendMachine bm = part.BendTech.BMachine;

            // Compute the correct file name for the output
            string rootfile = part.Info.DisplayName ?? part.Info.RootFileName;

            // Check for NC output and store as [CodeFileName] in the part info dictionary
            if (!bm.NoCode)
            {
                string codefile = (part.Info.DisplayName ?? part.Info.RootFileName) + ".nc";
                string ncOut = ExpandPath(bs.BendCodeDestination, part, bm.Id);
                string fullncpath = Path.Combine(ncOut, codefile);
                // This is called for its side effects: it stores CodeFileName and may raise the
                // stored program number. The returned name is used just for the release file.
                string ncfilename = ComputeNCFileName(part, fullncpath, Math.Max(0, ncIndex));

                // Support for "NC release" feature
                if (part.Info.Dict.SafeGet("NCReleasePath") is not null)
                    part.Info.Dict["NCReleaseFile"] = Path.Combine(part.Info.Dict["NCReleasePath"], Path.GetFileName(ncfilename));
            }

            string repOut = ExpandPath(bs.BendRepDestination, part, bm.Id);
            string repfit = outputOverride ?? Path.Combine(repOut, rootfile);

            string checkpost = bm.Post ?? "";

            // The XBend set uses this output file naming convention
            if (checkpost.EndsWithIC("trumpfdlc.hx"))
                repfit += $"-X{part.Info.ProgNo + Math.Max(0, ncIndex)}";
            else if (ncIndex != -1) repfit += $"-{ncIndex + 1}";

            var source = new Dictionary<string, object>() { ["Part"] = part };
            ProgOutput prog = new(EKind.Report)
            {
                Part = part,                    // To reuse algorithm for saving some copies after editing in interactive mode
                TemplateFile = FX.ExpandPath(bs.BendRepTemplate, bm.Id, part.DisplayName),
                OutputFile = repfit
            };

            return GenReportCore(source, prog, formatOverride ?? bs.BendRepFormat);
        }

        public static ProgOutput GenFoldReport(Part part, string outputFile = null, Sheaf.ERepFormat? format = null)
        {
            part.DoUnfold(EDoFlags.Default);    // need to have all details present for rendering

            FoldOutputSettings fs = part.FoldTech.Settings.Outputs;

            FoldMachine fm = part.FoldTech.FMachine;

            // Compute the correct file name for the output
            string rootfile = part.Info.DisplayName ?? part.Info.RootFileName;

            if (outputFile is null)
            {
                string repOut = ExpandPath(fs.FoldRepDestination, part, fm.Id);
                outputFile = Path.Combine(repOut, rootfile);
            }

            var source = new Dictionary<string, object>() { ["Part"] = part };
            ProgOutput prog = new(EKind.Report)
            {
                Part = part,                    // To reuse algorithm for saving some copies after editing in interactive mode
                TemplateFile = FX.ExpandPath(fs.FoldRepTemplate, fm.Id, part.DisplayName),
                OutputFile = outputFile
            };

            return GenReportCore(source, prog, format ?? fs.FoldRepFormat);
        }

        public static ProgOutput GenReport(Layout lay, string repfile, string machineId, string outdir, Sheaf.ERepFormat format)
        {
            string outputFile = Path.Combine(ExpandPath(outdir, lay, machineId), GetOutputFilename(lay));

            var source = new Dictionary<string, object>() { { "Layout", lay } };
            ProgOutput prog = new(EKind.Report)
            {
                Layout = lay,
                TemplateFile = FX.ExpandPath(repfile, machineId, lay.Owner?.DisplayName ?? ""),
                OutputFile = outputFile
            };

            return GenReportCore(source, prog, format);
        }

        public static ProgOutput GenReport(NestJob job, string templateFile, string outdir, Sheaf.ERepFormat format)
        {
            string outputFile = Path.Combine(ExpandPath(outdir, job, job.Config.Machine.Id), job.Name.ToFilename());

            var source = new Dictionary<string, object>() { { "Nest Job", job } };
            ProgOutput prog = new(EKind.Report)
            {
                TemplateFile = FX.ExpandPath(templateFile, job.Config.Machine.Id, ""),
                OutputFile = outputFile
            };

            return GenReportCore(source, prog, format);
        }

        /// <summary>
        /// This starts exe with the quoted code file path as its only argument. The working
        /// directory is the exe's own folder, or the current directory if the exe path has no
        /// folder.
        /// </summary>
        static void RunPostProcessor(string exe, string codefile)
        {
            if (exe.IsBlank() || !exe.IsFile()) return;

            string workingDir = Path.GetDirectoryName(exe);
            if (workingDir.IsBlank())
                workingDir = Directory.GetCurrentDirectory();
            Process process = new Process();
            process.StartInfo.WorkingDirectory = workingDir;
            process.StartInfo.FileName = exe;
            process.StartInfo.Arguments = "\"" + codefile + "\"";
            process.Start();
        }

        // API for NC code generation
        // onlyThisNC: -1 or set number to generate only this specific NC
        public static void GenBendCode(Part part, string ncfile, List<ProgOutput> outputs = null, int onlyThisNC = -1)
        {
            BendTech bt = part.BendTech;
            BendMachine bm = bt.BMachine;

            int ncCount = bt.NCCount;
            // ncCount is read before sequencing is stopped, and the local copy is used for the
            // loop below.
            bt.StopSequencing();

            // Machine tandems get special handling
            if (bm.IsTandem)
            {
                Part[] tandems = bt.SplitTandems();
                for (int i = 0; i < tandems.Length; i++)
                {
                    var filename = Path.GetFileNameWithoutExtension(ncfile);
                    // Tandem halves get "-L" and "-R" appended to the base name. This assumes at
                    // most two halves, because "LR"[i] throws for i greater than 1. Each half is
                    // generated recursively without the outputs list.
                    GenBendCode(tandems[i], ncfile.Replace(filename, $"{filename}-" + "LR"[i]), null);
                }
            }
            // Machines producing a CAD file get special handling
            else if (bm.NCExtension == "fx")
            {
                part.SaveFX(Path.ChangeExtension(ncfile, ".fx"), ESaveFX.Default);
            }
            // Regular NC codes
            else
            {
                // Setup elision
                if (bm.OneNCForAllSetups) ncCount = 1;

                // When onlyThisNC is set, only that single index is written. An index at or beyond
                // ncCount writes nothing.
                for (int i = 0; i < ncCount; i++)
                {
                    // If just updating after editing, check if this is the correct NC
                    if (onlyThisNC != -1 && i != onlyThisNC)
                        continue;

                    var sw = Stopwatch.StartNew();

                    // Get the output file name computed and fixed
                    string fullncpath = ComputeNCFileName(part, ncfile, i);

                    // With OneNCForAllSetups, -1 asks for a single NC that covers all setups.
                    object ecode = bt.GenerateNCCode(bm.OneNCForAllSetups ? -1 : i);

                    // This is read after ComputeNCFileName has set it, so it includes any
                    // post-processor override. That can differ from fullncpath, which is stored
                    // back below.
                    string codeFile = part.Info.Dict.SafeGet("CodeFileName");
                    string extension = bm.NCExtension.ToLower();

                    // DLD file format requires a hash header to be computed over the entire file.
                    if (extension == "dld")
                        File.WriteAllText(codeFile, SyrerelSign.Sign((string)ecode));
                    else if (ecode is string s)
                        File.WriteAllText(codeFile, s);
                    else if (ecode is byte[] b)
                        File.WriteAllBytes(codeFile, b);

                    if (bm.ECell.IsBM5000() && !BA.Testing && bm.NCExtension == "bnc")
                        File.WriteAllText(Path.ChangeExtension(fullncpath, ".ein"), BCellTech.EINWriter(part));

                    // Store output to arguments
                    part.Info.Dict["CodeFileName"] = fullncpath;
                    part.Info.Dict["CodeFileName" + i] = fullncpath;

                    sw.Stop();

                    // The post-processor is started without waiting for it to finish. It is
                    // skipped when the path is blank or not an existing file.
                    RunPostProcessor(bt.Settings.Outputs.BendCodeProcessor, codeFile);
                    if (outputs != null)
                    {
                        outputs.Add(new ProgOutput(EKind.BendCode) { Part = part, OutputFile = codeFile });
                        if (!FX.BulkWorkflowRunning)
                            FX.Out(EOut.Info, 268, codeFile, sw.ElapsedMilliseconds);
                    }
                }
            }
        }

        // Determine the NC file name on disk. Also raise the programno, possibly changing the file name/extension on disk
        public static string ComputeNCFileName(Part part, string codefile, int ncIndex)
        {
            // Umlauts and ß are written out as two ASCII letters, for example "Müller" becomes
            // "Mueller". This is only applied for the cell5k and gecco posts.
            string ReplaceUmlauts(string s) => s.Replace("ä", "ae").Replace("ü", "ue").Replace("ö", "oe")
                                               .Replace("Ä", "Ae").Replace("Ü", "Ue").Replace("Ö", "Oe")
                                               .Replace("ß", "ss");
            BendTech bt = part.BendTech;
            BendMachine bm = bt.BMachine;

            // Handle no-code machines (i.e. write .fx code)
            if (bm.NoCode) return string.Empty;

            string folder = Path.GetDirectoryName(codefile);
            string filename = Path.GetFileNameWithoutExtension(codefile);
            string pp = Path.GetFileNameWithoutExtension(bm.Post).ToLower();

            if (!bm.NoCode)
            {
                if (pp == "trumpfdld")
                {
                    // Trim any whitespace around the filename
                    filename = filename.Trim();
                    // Truncate the filename
                    if (filename.Length > 25)
                    {
                        // File names longer than 25 characters are cut to exactly 25, and a
                        // warning names the original path.
                        filename = filename[..25];
                        FX.Out(EOut.Warning, 4409, codefile);
                    }

                }

                bool umlautHazzle = false;
                if (pp == "cell5k" || pp == "gecco")
                    umlautHazzle = true;

                if (umlautHazzle) filename = ReplaceUmlauts(filename);

                if (bm.UseProgramNo
                    && !Debug.GetBool(EDbg.DevMCWorksLikeRealMC))
                {
                    // Program numbers are consecutive per NC. For example, ProgNo 100 with ncIndex
                    // 2 gives file name "102". The stored high-water mark only ever grows.
                    int progno = part.Info.ProgNo + ncIndex;
                    filename = progno.ToString();
                    if (FX.Notes.GetN("ProgNo") < progno)
                        FX.Notes.Set("ProgNo", progno);
                }

                // "trumpfdlc" always gets an "X" prefix. "trumpfdld" gets "prd." unless the name
                // already starts with it, so running this twice does not double the prefix.
                string dldExtraChar = pp switch
                {
                    "trumpfdlc" => "X",
                    "trumpfdld" => filename.StartsWithIC("prd.") ? "" : "prd.",
                    _ => ""
                };

                codefile = Path.Combine(folder, $"{dldExtraChar}{filename}") + "." + bm.NCExtension;

                part.Info.Dict["CodeFileName"] = codefile;
            }

            // Sanitizing runs after the name is composed, because it may change characters or move
            // on to the next sequential number. The folder and extension are kept.
            if (bm.ECell.IsBM5000() && !BA.Testing)
            {
                // Sanitize the filename
                // .bnc files can not have some characters like space and jump to the next sequential number
                // Therefore, we have to check the filename after the fact every time. 
                filename = FX.SanitizeBNCFilename(filename, Path.GetExtension(codefile));
                codefile = Path.Combine(folder, filename) + Path.GetExtension(codefile);
            }
            part.Info.Dict["CodeFileName"] = codefile;

            int ncCount = bt.NCCount;
            if (bm.OneNCForAllSetups) ncCount = 1;
            // The "-N" suffix is only added when names are not already distinct through program
            // numbers. With UseProgramNo each NC gets its own number instead.
            if (!bm.UseProgramNo && ncCount > 1)
            {
                // Dispatch different file naming conventions

                // Remove the extension of the output filename
                codefile = Path.ChangeExtension(Path.Combine(folder, Path.GetFileName(codefile)), null);

                if (bm.Extra.ContainsKey("TandemID"))
                    codefile = codefile.Insert(codefile.Length - 2, "-" + (ncIndex + 1)) + "." + bt.BMachine.NCExtension;
                else
                    codefile = codefile + "-" + (ncIndex + 1) + "." + bt.BMachine.NCExtension;
            }
            part.Info.Dict["CodeFileName"] = codefile;
            // The value returned to the caller is captured here, after the "-N" suffix but before
            // any post-processor specific renaming.
            string completeFilename = part.Info.Dict["CodeFileName"];
            // Some post processors deviate from our numbering scheme and override the NC file names
            if (!bm.UseProgramNo && ncCount > 1)
            {
                // With several NCs, the file name the caller gets back is taken before these
                // post-processor overrides, so only the dictionary entry carries the override.
                part.Info.Dict["CodeFileName"] = pp switch
                {
                    "accurpress" or "muratec" or "safan" => codefile.Remove(codefile.LastIndexOf('-'), 1),
                    "cincinnati" => $"{codefile.Substring(0, codefile.LastIndexOf('-'))}_Setup{ncIndex + 1}_Prog{ncIndex + 1}.pgm",
                    "esa" => $"{codefile.Substring(0, codefile.LastIndexOf('-'))}B{ncIndex + 1}Setup{ncIndex + 1}.prn",
                    _ => codefile
                };
            }

            return completeFilename;
        }

        // API for NC code generation
        // outdir can contain $Model, $Layout, $Machine, $PartDir, $PartBaseDir
        // returns the generated outputs
        public static ProgOutput[] GenBendCode(Part part, string mcid, string outdir)
        {
            BendTech bt = part.BendTech;
            BendMachine bm = bt.BMachine;

            if (bm.IsTandem)    // Tandem machine code generation is a special case
                return bt.SplitTandems().SelectMany(a => GenBendCode(a, a.BendTech.BMachine.Id, outdir)).ToArray();

            // Compute the correct file name for the output
            string rootfile = (part.Info.DisplayName ?? part.Info.RootFileName) + ".nc";

            // Make sure output directory exists
            try
            {
                // ExpandPath is assigned back to outdir inside the try. If it throws, the error
                // message shows the unexpanded path.
                Directory.CreateDirectory(outdir = ExpandPath(outdir, part, mcid));
            }
            catch
            {
                FX.Out(EOut.Error, 728, outdir);
                return Array.Empty<ProgOutput>();
            }

            // this is the primary NC file path with all variables resolved
            string ncfile = Path.Combine(outdir, rootfile);

            var outputs = new List<ProgOutput>();
            try
            {
                // This calls the NC generation, then happens done GenerateNCCode()
                GenBendCode(part, ncfile, outputs);

                // Write a flat file into user-designated directory; if it is a venture, it sits right beside the NC code file.
                BendOutputSettings bom = bt.Settings.Outputs;
                string fxRootFile = rootfile;
                if (!bm.Extra.SafeGet("TandemID").IsBlank())
                    if (bm.Name.Contains("TAL"))
                        fxRootFile = Path.ChangeExtension(fxRootFile, null)[..^2];
                    else
                        // We refuse to guess the "FX" name for other tandem machines. 
                        // You have to type it, OR you are confronted with a bend time error
                        fxRootFile = null;

                string postName = Path.GetFileNameWithoutExtension(bm.Post).ToUpper();
                string rootFlatFile = fxRootFile;
                if (postName == "EUROMAC")
                {
                    rootFlatFile = Path.GetFileNameWithoutExtension(rootfile);
                    rootFlatFile = $"{rootFlatFile}_Flat" + Path.GetExtension(rootfile);
                }

                SaveFlat(part, bom.BendFlatFormat, bm.Id, bom.BendFlatDestination, rootFlatFile);

                // Alternative output channel - save using the FX format
                if (bom.BendFXWithNC && fxRootFile is not null)
                {
                    string fxout = ExpandPath(bom.BendFXDestination, part, bm.Id);
                    try
                    {
                        Directory.CreateDirectory(fxout);
                        var fxfile = Path.ChangeExtension(Path.Combine(fxout, fxRootFile), ".fx");
                        // This saves only the diagnostic variant, with a .fxdiag extension,
                        // instead of the normal .fx file.
                        if (Permit.TruDev)
                        {
                            part.SaveFX(Path.ChangeExtension(fxfile, ".fxdiag"), ESaveFX.Diagnostic);
                        }
                        else
                            part.SaveFX(fxfile, ESaveFX.Default);
                    }
                    catch { }
                }

                OEMDemoOption.BumpNCCounter();
            }
            catch (Exception ex)                                                    // FileIO error
            {
                // A failure anywhere in code, flat or FX output is logged once. Outputs produced
                // before the failure are still returned.
                FX.Out(EOut.Error, 3006, ex.Message);
            }

            if (FX.ValdanoAnalyticsOn)
            {
                ProgOutput pp = outputs.FirstOrDefault(a => a.Kind == ProgOutput.EKind.BendCode);
                if (pp is not null)
                    ValdanoAnalytics.BendCodeGenerated(part, part.BendTech.UserEdited && part.BendTech.UIDisplayed, pp.OutputFile);
            }

            return outputs.ToArray();
        }

        // API for FX/Teach-In File generation
        // outdir can contain $Model, $PartDir, $PartBaseDir, $Machine

        public static ProgOutput GenFoldCode(Part part, string outdir, Func<string, bool> asker)   // return false to cancel
        {
            // The file is treated as overwritable unless an existing file names an author other
            // than FLUX. Read errors also count as overwritable. Without an asker, the answer is
            // always yes.
            bool OkToOverwrite(string file)
            {
                try
                {
                    if (!File.Exists(file)) return true;

                    string filecontents = File.ReadAllText(file);
                    int point = filecontents.IndexOf("<LastModificationAuthor>");
                    if (point == -1) return true;
                    int pend = filecontents.IndexOf("</LastModificationAuthor>", point + 10);
                    if (pend == -1) return true;
                    // The offset 24 is the length of the opening "<LastModificationAuthor>" tag,
                    // so the slice holds only the author text.
                    string lastauthor = filecontents[(point + 24)..pend].Trim();
                    if (lastauthor.EqualsIC("FLUX")) return true;
                    if (asker is null) return true;
                    return asker(file);
                }
                catch { return true; }
            }

            part.Model.DeselectAll();
            var sw = Stopwatch.StartNew(); // printout in ui console

            FoldCodeGenerator gen = new(part.FoldTech);
            if (BA.Testing && !BA.BoostCmd.IsBlank())
                gen.EmbedImages = false;
            XDocument doc = gen.Generate();

            string mcid = part.FoldTech.FMachine.Id;
            string rootfile = part.Info.RootFileName;

            outdir = ExpandPath(outdir, part, mcid);
            // If creating the folder fails, a fallback path is used only on developer machines.
            // Otherwise writing continues and fails later.
            try { Directory.CreateDirectory(outdir); } catch
            {
                if (BA.DeveloperMC)
                    Directory.CreateDirectory(outdir = @"C:\Output\FCode");
            }

            string fcdfile = Path.Combine(outdir, rootfile) + ".xml";
            if (!OkToOverwrite(fcdfile))
            {
                sw.Stop();
                return null;
            }
            // Now mark code as clean to avoid F-code writing by main window
            part.FoldTech.CodeDirty = false;

            using (var sw2 = new StreamWriter(fcdfile, false, System.Text.Encoding.UTF8))
                doc.Save(sw2);

            sw.Stop();
            if (!FX.BulkWorkflowRunning)
                FX.Out(EOut.Info, 268, fcdfile, sw.ElapsedMilliseconds);

            if (gen.CantCenter.Count > 0)
                FX.Out(EOut.Warning, 1027, gen.CantCenter.ToCSV(", ", "'"));

            // Finally save FLAT
            FoldOutputSettings fco = part.FoldTech.Settings.Outputs;
            SaveFlat(part, fco.FoldFlatFormat, mcid, fco.FoldFlatDestination, rootfile);


            return new ProgOutput(EKind.FoldCode) { Part = part, OutputFile = fcdfile };
        }

        public static void SaveFlat(Part part, Sheaf.EFlatFormat fmt, string bmcId, string dest, string rootfile)
        {
            part.GetInfo(out var po);
            string flatout = ExpandPath(dest, part, bmcId);
            // The output path is expanded before this early return, so placeholder expansion still
            // runs when nothing is written.
            if (fmt == 0 || rootfile.IsBlank()) return;
            if (part.Dwg is null)
                part.DoUnfold(EDoFlags.Default);

            if (part.Dwg is null) return;
            try
            {
                Directory.CreateDirectory(flatout);
                // The extension is the lower-cased enum name, for example "geo", "dxf" or "pdg".
                string flatfile = Path.ChangeExtension(Path.Combine(flatout, rootfile), fmt.ToString().ToLower());
                switch (fmt)
                {
                    case Sheaf.EFlatFormat.GEO:
                        GEOWriter.Save(part.Dwg, flatfile, po);
                        break;
                    case Sheaf.EFlatFormat.DXF:
                        DXFWriter.Save(part.Dwg, flatfile, part.Info.Unit, po);
                        break;
                    case Sheaf.EFlatFormat.PDG:
                        FX.SaveToPDG(part, flatfile, po);
                        break;
                }
            }
            catch { }
        }
        public static ProgOutput GenerateLayoutCode(Layout lay)
        {
            // A layout with an empty sequence produces no code and returns null.
            if (!lay.Sequence.Any()) return null;

            // Make sure output directory exists
            string outdir = lay.Config.Settings.Outputs.LayoutCodeDestination;
            try
            {
                Directory.CreateDirectory(outdir = ExpandPath(outdir, lay, lay.Config.Machine.Id));
            }
            catch
            {
                FX.Out(EOut.Error, 728, outdir);
                return null;
            }

            // Compute the correct file name for the output
            string rootfile = GetOutputFilename(lay);

            // Add extension
            rootfile += "." + lay.Config.Machine.NCExtension;

            string codefile = Path.Combine(outdir, rootfile);
            try
            {
                var sw = Stopwatch.StartNew();

                File.WriteAllText(codefile, lay.GenerateCode(codefile));

                RunPostProcessor(lay.Config.Settings.Outputs.LayoutCodeProcessor, codefile);
                sw.Stop();

                ProgOutput prog = new(EKind.LayoutCode)
                {
                    Layout = lay,
                    Part = lay.Owner,
                    OutputFile = lay.CodeFilePath = codefile
                };
                if (!FX.BulkWorkflowRunning)
                    FX.Out(EOut.Info, 268, "*" + codefile + "*", sw.ElapsedMilliseconds, () => Hub.Edit(prog));

                // (Auto-)run in TC, for analytics measurement
                if (FX.ValdanoAnalyticsOn)
                    ValdanoAnalytics.LaserCodeGenerated(lay, lay._TcNcGuid, codefile);

                return prog;
            }
            catch (Exception ex)
            {
                FX.Out(EOut.Error, 3006, ex.Message);
                File.WriteAllText(FX.DataDir + "\\_recentCrashLog.txt", Debug.GetStackTrace(ex));
                return null;
            }
        }

        // Compose a primary nc code file name. some machines require rootfilename or sheet name to be
        // the same as the NC file name
        private static string GetOutputFilename(Layout lay)
        {
            // The name falls back in this order: owner root file, layout name, layout file name,
            // then main program number.
            string rootfile = lay.Owner?.Info.RootFileName;
            if (rootfile.IsBlank())
                rootfile = lay.Name;
            if (rootfile.IsBlank())
                rootfile = Path.GetFileName(lay.Filename);
            if (rootfile.IsBlank())
                rootfile = lay.MainProgNo.ToString();	// Gecco
            return rootfile.ToFilename();
        }

        // Expand $Model or $Layout in path names
        private static string ExpandPath(string dir, Layout lay, string machineId)
        {
            if (dir.StartsWith("$PARTDIR"))
            {
                string partdir = GetPartDirectory(lay.PartsOnLayout);
                // 8 is the length of "$PARTDIR". The prefix is replaced and the rest of the path
                // is kept.
                dir = partdir + dir[8..];
            }
            else if (dir.StartsWith("$PARTBASEDIR"))
            {
                string partdir = GetPartBaseDirectory(lay.PartsOnLayout);
                // 12 is the length of "$PARTBASEDIR".
                dir = partdir + dir[12..];
            }

            return FX.ExpandPath(dir, machineId, lay.Owner?.DisplayName ?? "");
        }

        internal static string ExpandPath(string dir, NestJob job, string machineId)
        {
            if (dir.StartsWith("$PARTDIR"))
            {
                string partdir = GetPartDirectory(job.GoodParts.Select(a => a.Part));
                dir = partdir + dir[8..];
            }
            else if (dir.StartsWith("$PARTBASEDIR"))
            {
                string partdir = GetPartBaseDirectory(job.GoodParts.Select(a => a.Part));
                dir = partdir + dir[12..];
            }

            return FX.ExpandPath(dir, machineId, "");
        }

        private static string ExpandPath(string dir, Part part, string machineId)
        {
            // A null destination resolves to the part's display name, giving a relative folder.
            if (dir is null)
                return part.DisplayName;

            if (dir.StartsWith("$PARTDIR"))
            {
                string partdir = GetPartDirectory(new Part[] { part });
                dir = partdir + dir[8..];
            }

            return FX.ExpandPath(dir, machineId, part.DisplayName);
        }

        static string GetPartDirectory(IEnumerable<Part> parts)
        {
            // The first pass prefers any part's saved file. The second pass falls back to source
            // files. Only existing files count.
            for (int pass = 0; pass < 2; pass++)
                foreach (Part part in parts)
                {
                    if (pass == 0)
                    {
                        if (!part.Info.FileName.IsBlank() && part.Info.FileName.IsFile())
                            return Path.GetDirectoryName(part.Info.FileName);
                    }
                    else
                    {
                        if (!part.Info.SrcFilename.IsBlank() && part.Info.SrcFilename.IsFile())
                            return Path.GetDirectoryName(part.Info.SrcFilename);
                    }
                }

            // Without a usable part directory, the "$Output" placeholder is returned for
            // FX.ExpandPath to resolve.
            return "$Output";
        }

        static string GetPartBaseDirectory(IEnumerable<Part> parts)
        {
            string GetPartDir(Part part)
            {
                if (!part.Info.FileName.IsBlank() && part.Info.FileName.IsFile())
                    return Path.GetDirectoryName(part.Info.FileName);
                if (!part.Info.SrcFilename.IsBlank() && part.Info.SrcFilename.IsFile())
                    return Path.GetDirectoryName(part.Info.SrcFilename);
                return null;
            }

            string ReturnStdOutput()
            {
                FX.Out(EOut.Warning, 6359);
                return "$OUTPUT";
            }

            string foundBase = null;
            int commonLen = -1;

            foreach (Part part in parts)
            {
                // Once no common prefix is left, the remaining parts are not examined.
                if (commonLen == 0) break;
                string dirname = GetPartDir(part);
                // A single part without an existing file means the whole set falls back to the
                // standard output.
                if (dirname is null) return ReturnStdOutput();

                // Paths are compared lower-cased and fully qualified, so case differences do not
                // break the common prefix.
                dirname = Path.GetFullPath(dirname).ToLower();
                if (foundBase is null)
                {
                    foundBase = dirname;
                    commonLen = foundBase.Length;
                    continue;
                }

                for (int i = 0, len = dirname.Length; i < commonLen && i < len; i++)
                    if (dirname[i] != foundBase[i])
                    {
                        commonLen = i;
                        break;
                    }
            }

            if (commonLen > 0)
            {
                // If we found a common base across all files - or really all files were in the same dir - we are done.
                if (commonLen == foundBase.Length)
                    return foundBase;

                // Cut back to the last backslash and try that directory
                int j = commonLen - 1;
                // The prefix is trimmed back so it ends just before a backslash. For example,
                // common "c:\jobs\ab" from "c:\jobs\abc" and "c:\jobs\abd" gives "c:\jobs". It
                // must still exist as a directory.
                while (j > 0)
                {
                    if (foundBase[j] == '\\')
                        break;
                    j--;
                    commonLen--;
                }
                var newbase = foundBase[..commonLen];
                if (Directory.Exists(newbase)) return newbase;
            }

            return ReturnStdOutput();
        }
    }

    //---------------------------------------------------

    public class Attachment
    {
        public class Proxy
        {
            public readonly Part Part;
            public Proxy(Part part) { Part = part; }
        }

        public string File;
        public byte[] Data;
        /// <summary>
        /// This is kept separately because the serializer drops null string fields.
        /// </summary>
        public bool Link;               // can differ from File != null because [DataMember] ignores Nuld string fields
        public bool ExportNC;           // can the NC code of the attached program be embedded into a product report?
    }
}
