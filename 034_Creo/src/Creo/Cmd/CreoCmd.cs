/*
 * Runs Creo Parametric from the command line through its COM automation classes. Process reads the
 * task argument. Ping attaches to a running session or starts one. ExtractModelInfoFromFile opens
 * a part or an assembly. For a part it saves each family-table instance as its own file; for an
 * assembly it copies each distinct part and writes a CSV of parts. It then renames the files and
 * moves them into an InstanceParts folder. The connection, session, current model, assembly table
 * and counters are static fields shared by these methods, so a connection must exist before a
 * model is retrieved. Most failure paths end in ExitWithCode, which disconnects and ends the
 * process with a CmdCode.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Dradetor.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Creo.Cmd
{
    /// <summary>
    /// Exceptions that reach these instance overrides are passed to OutL and reported as
    /// FailedWithUnknownError. Errors the static routines handle themselves still go through
    /// ExitWithCode.
    /// </summary>
    internal class CreoCmd : CreoApp
    {
        /// <summary>
        /// Calls the static Ping in non-silent mode, which disconnects again after connecting.
        /// Success here means no exception escaped; Ping's bool result is not checked.
        /// </summary>
        public override CmdCode Ping()
        {
            try
            {
                Ping(false);
                return CmdCode.Success;
            }
            catch (Exception e)
            {
                OutL($"{e}");
                return CmdCode.FailedWithUnknownError;
            }
        }

        /// <summary>
        /// src is the part or assembly file and dest the output root. A blank dest makes
        /// ExtractModelInfoFromFile use the current directory instead.
        /// </summary>
        public override CmdCode ExtractInstances(string src, string dest)
        {
            try
            {
                ExtractModelInfoFromFile(src, dest);
                return CmdCode.Success;
            }
            catch (Exception e)
            {
                OutL($"{e}");
                return CmdCode.FailedWithUnknownError;
            }
        }

        /// <summary>
        /// Reset(1) runs the whole kill sequence from its first step; an exception is only
        /// reported, never rethrown.
        /// </summary>
        public override void ResetConnection()
        {
            try
            {
                Reset(1);
            }
            catch (Exception e)
            {
                OutL($"{e}");
            }
        }

        #region Private

        /// <summary>
        /// Open-command values read in this order by CreoPath; the first one that names an existing
        /// executable stops the search.
        /// </summary>
        private static readonly string[] sRegPaths = { 
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Applications\parametric.exe\shell\Open\Command",
            @"HKEY_CLASSES_ROOT\Applications\parametric.exe\shell\open\command",
            @"HKEY_CLASSES_ROOT\dgmFile\shell\open\command",
            @"HKEY_CLASSES_ROOT\drwFile\shell\open\command"
        };

        /// <summary>
        /// Cache for CreoPath; once it is non-null the registry is not read again for the rest of
        /// the process.
        /// </summary>
        private static string sEXEPath = null;

        /// <summary>
        /// Connection state shared by Ping, ExtractModelInfoFromFile, DisconnectSession,
        /// CloseConnectionToCreoParametric and Reset. ExtractModelInfoFromFile calls Ping only
        /// while sAsyncConnection is null.
        /// </summary>
        private static pfcls.IpfcBaseSession sSession = null;
        private static pfcls.CCpfcAsyncConnection sCpfcAsyncConnection = null;
        private static pfcls.IpfcAsyncConnection sAsyncConnection = null;
        /// <summary>
        /// Model retrieved most recently; DisconnectSession erases it from the session together
        /// with its dependencies.
        /// </summary>
        private static pfcls.IpfcModel sModel = null;

        /// <summary>
        /// Run totals printed after a directory scan. ExtractModelInfoFromFile raises the first
        /// two; CopyToFolder raises the third when a destination file already exists.
        /// </summary>
        private static int sCreoPartsHandled = 0;
        private static int sCreoFilesCreated = 0;
        private static int sCreoFilesOverwritten = 0;

        /// <summary>
        /// Appended to copied model names so the rename step can recognise those copies and cut the
        /// suffix off again.
        /// </summary>
        private static readonly string sFamilyPartSuffix = "_px";
        /// <summary>
        /// Random.Next excludes its upper bound, so this is a value from 1000 to 9999. It is fixed
        /// once per process, so every model handled in one run shares one temporary root.
        /// </summary>
        private static readonly string sRndFolderName = RandomNumber(1000, 10000);
        /// <summary>
        /// Relative path joined under the output folder. It is also used to tell whether Creo's
        /// saved directory is a temporary folder from this run.
        /// </summary>
        private static readonly string sCreoTempFolder = "CreoCmdTemp\\" + sRndFolderName;
        /// <summary>
        /// Longest copied model name accepted, suffix included. For example, a 29-character
        /// instance name plus '_px' gives 32 characters and ends the run.
        /// </summary>
        private static readonly int sFilenameLimit = 31;

        /// <summary>
        /// Set for each file to part or assembly, then passed to the rename step as its assembly
        /// flag.
        /// </summary>
        private static pfcls.EpfcModelType sHandlingType = pfcls.EpfcModelType.EpfcModelType_nil;

        /// <summary>
        /// Each registry value is an open command: the executable path followed by an argument
        /// token.
        /// </summary>
        public static string CreoPath
        {
            get
            {
                if (sEXEPath != null)
                {
                    return sEXEPath;
                }
                foreach (string sPath in sRegPaths)
                {
                    string sRegStr = (string)Registry.GetValue(sPath, "", "");
                    if (!string.IsNullOrEmpty(sRegStr))
                    {
                        string[] sArr = sRegStr.Split(' ');
                        // Dropping the last space-separated token and trimming quotes, spaces and
                        // backslashes leaves the executable. For example, '"X:\app\parametric.exe"
                        // "%1"' becomes 'X:\app\parametric.exe'. Joining the other tokens back
                        // with spaces keeps folder names that contain spaces.
                        sEXEPath = string.Join(" ", sArr.Take(sArr.Length - 1)).Replace('/', '\\').Trim(new char[] { '\"', ' ', '\\' });
                        if (File.Exists(sEXEPath))
                        {
                            break;
                        }
                    }
                }
                // Empty only when no key held a value. A value whose executable does not exist
                // still leaves its path in sEXEPath.
                if (string.IsNullOrEmpty(sEXEPath))
                {
                    ExitWithCode(CmdCode.ApplicationNotInstalled);
                }
                return sEXEPath;
            }
        }

        /// <summary>
        /// Dispatches on the first argument, case-insensitively. Every branch ends in ExitWithCode,
        /// so this method does not return normally.
        /// </summary>
        public static void Process(string[] args)
        {
            // With no arguments the help text is printed and the process exits with Success.
            if (args.Length == 0)
            {
                PrintHelp();
                ExitWithCode(CmdCode.Success);
            }
            try
            {
                string sTask = args[0].ToLower();
                switch (sTask)
                {
                    case "help":
                        PrintHelp();
                        break;

                    case "version":
                        Console.WriteLine(GetAppVersion(true));
                        break;

                    case "ping":
                        // Non-silent Ping already disconnects after a successful connect. The
                        // close that follows only acts if a connection is still running.
                        if (Ping(false))
                        {
                            OutL("Connection with Creo Parametric is OK.");
                        }
                        CloseConnectionToCreoParametric();
                        break;

                    case "extractfamilyinstances":
                        // The process's working directory becomes the output root for every file
                        // handled by this task.
                        string sCurrDir = Directory.GetCurrentDirectory();
                        if (!Directory.Exists(sCurrDir)) { Directory.CreateDirectory(sCurrDir); }
                        // A missing file or folder argument prints guidance and still exits with
                        // Success rather than an error code.
                        if (args.Length < 2)
                        {
                            Console.WriteLine("Invalid [Option] for the task!!!");
                            Console.WriteLine("Try 'Creo.Cmd help' command for more details...");
                            ExitWithCode(CmdCode.Success);
                        }
                        // '/D' scans one folder and '/DS' also scans its subfolders. With only two
                        // arguments, even '/D' falls through to the single-file branch below.
                        if (args.Length >= 3 && (args[1].ToLower() == "/d" || args[1].ToLower() == "/ds"))
                        {
                            if (!Directory.Exists(args[2]))
                            {
                                ExitWithCode(CmdCode.FailedWithUnknownError, new DirectoryNotFoundException("Not a valid directory path.").ToString());
                            }
                            args[2] = Path.GetFullPath(args[2]);

                            SearchOption searchOption = (args[1].ToLower() == "/ds") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                            foreach (string file in Directory.GetFiles(args[2], "*.prt*", searchOption))
                            {
                                // The '*.prt*' pattern also matches names such as 'a.prtx'. This
                                // check keeps only names that end in .prt or contain '.prt.', such
                                // as 'a.prt.3'.
                                if (file.EndsWith(".prt", StringComparison.OrdinalIgnoreCase) || file.ToLower().Contains(".prt."))
                                {
                                    ExtractModelInfoFromFile(file, sCurrDir);
                                }                              
                            }
                            // Each file that reaches extraction raises sCreoPartsHandled, so zero
                            // means no file passed the filter.
                            if (sCreoPartsHandled == 0) 
                            {
                                Console.WriteLine("No .PRT files found in this folder(s).");
                            }
                            OutL($"Total .PRT files handled: {sCreoPartsHandled}");
                            OutL($"Total Creo files created: {sCreoFilesCreated}");
                            OutL($"Total Creo files overwritten: {sCreoFilesOverwritten}");
                        }
                        else
                        {
                            // A relative path is resolved against the working directory before the
                            // extension check.
                            args[1] = Path.GetFullPath(args[1]);
                            if (args[1].EndsWith(".prt", StringComparison.OrdinalIgnoreCase) || args[1].ToLower().Contains(".prt."))
                            {
                                ExtractModelInfoFromFile(args[1], sCurrDir);
                            }
                            else
                            {
                                ExitWithCode(CmdCode.FailedWithUnknownError, new InvalidOperationException($"{args[1]} is not a valid .prt file.").ToString());
                            }
                        }
                        CloseConnectionToCreoParametric();
                        break;

                    case "reset":
                        Reset();
                        break;

                    default:
                        Console.WriteLine("Invalid [Task] command.");
                        Console.WriteLine("Try 'Creo.Cmd help' command for more details...");
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception from any task carries its text into ExitWithCode. That text can
                // switch the code to NoAPILicense or trigger a process reset before exit.
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
            ExitWithCode(CmdCode.Success);
        }

        /// <summary>
        /// Moves rather than copies. Each top-level part or assembly file in srcDir overwrites any
        /// file of the same name in destDir and is then deleted from srcDir.
        /// </summary>
        private static void CopyToFolder(string srcDir, string destDir)
        {
            try
            {
                if (!Directory.Exists(srcDir))
                {
                    ExitWithCode(CmdCode.FailedWithUnknownError, new DirectoryNotFoundException("Invalid input directory").ToString());
                }
                if (!Directory.Exists(destDir)) { Directory.CreateDirectory(destDir); }

                // Only names with text after '.prt.' or '.asm.' match, such as 'bolt.prt.2'; a
                // bare 'bolt.prt' is not moved.
                string[] sFiles = Directory.GetFiles(srcDir, "*.prt.*", SearchOption.TopDirectoryOnly);
                sFiles = sFiles.Concat(Directory.GetFiles(srcDir, "*.asm.*", SearchOption.TopDirectoryOnly)).ToArray();

                foreach (string file in sFiles)
                {
                    string sFileName = Path.GetFileName(file);
                    string sFilePath = Path.Combine(destDir, sFileName);

                    // The overwrite is counted before the copy replaces the existing file.
                    if (File.Exists(sFilePath))
                    {
                        sCreoFilesOverwritten++;
                    }

                    File.Copy(file, sFilePath, overwrite: true);
                    File.Delete(file);
                }
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }  
        }

        /// <summary>
        /// Disconnects only when a connection exists and is still running. Unlike
        /// DisconnectSession, it leaves the current model in the session.
        /// </summary>
        private static void CloseConnectionToCreoParametric()
        {
            try
            {
                if (sAsyncConnection != null && sAsyncConnection.IsRunning())
                {
                    sAsyncConnection.Disconnect();
                }
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// Deletes every file in dirPath whose name starts with fileName followed by '.prt'. The
        /// match is case-sensitive, so 'abc' removes 'abc.prt' and 'abc.prt.1' but not 'ABC.prt.1'.
        /// </summary>
        private static void DeleteExtractedCreoFile(string fileName, string dirPath)
        {
            try
            {
                string[] sCreoFiles = Directory.GetFiles(dirPath);
                foreach (string f in sCreoFiles)
                {
                    string prefix = $"{fileName}.prt";
                    if (Path.GetFileName(f).StartsWith(prefix))
                    {
                        File.Delete(f);
                    }
                }
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// Erases the current model and its dependencies first; the finally block disconnects even
        /// if the erase throws. ExitWithCode also calls this, so every exit path releases the
        /// session.
        /// </summary>
        private static void DisconnectSession()
        {            
            try
            {
                sModel?.EraseWithDependencies();
            }
            catch (Exception e) { Console.WriteLine(e); }
            finally
            {
                if (sAsyncConnection != null && sAsyncConnection.IsRunning())
                {
                    sAsyncConnection.Disconnect();
                }
            }
        }

        /// <summary>
        /// Ends the process. A license marker in the message gives NoAPILicense. A server-fault or
        /// toolkit-not-found marker kills the Creo processes and reconnects, keeping exitCode. Any
        /// other text keeps the code the caller chose, and turns Success into
        /// FailedWithUnknownError.
        /// </summary>
        private static void ExitWithCode(CmdCode exitCode, string msg = "")
        {
            // Runs before any reset or printing, so the model is erased and the connection dropped
            // on every exit.
            DisconnectSession();
            if (!string.IsNullOrEmpty(msg))
            {
                if (msg.Contains("XToolkitNoLicense"))
                {
                    exitCode = CmdCode.NoAPILicense;
                } 
                else if (msg.Contains("RPC_E_SERVERFAULT") || msg.Contains("XToolkitNotFound"))
                {
                    // Kills the Creo helper processes, then starts a fresh silent connection. The
                    // process still exits afterwards with the exitCode the caller gave.
                    Reset(1);
                    Ping(true);
                }
                else if (exitCode == CmdCode.Success)
                {
                    exitCode = CmdCode.FailedWithUnknownError;
                }
            }

            // Success prints nothing. Codes without their own case, such as FileDoesNotExist or
            // UnsupportedFileType, print only the message.
            switch (exitCode)
            {
                case CmdCode._:
                    Console.WriteLine(msg);
                    break;
                case CmdCode.FailedWithUnknownError:
                    Console.WriteLine(msg);
                    break;
                case CmdCode.ApplicationNotInstalled:
                    Console.WriteLine($"No Creo installation was detected.{msg}");
                    break;
                case CmdCode.NoAPILicense:
                    Console.WriteLine($"The Creo application doesn't have the API license.{msg}");
                    break;
                case CmdCode.UnsupportedAPIVersion:
                    Console.WriteLine($"Creo is installed but the toolkit version is too old.{msg}");
                    break;
                case CmdCode.ApplicationInstalledButConnectionFailed:
                    Console.WriteLine($"Application is installed but we cannot connect to it.{msg}");
                    break;
                case CmdCode.SessionExpired:
                    Console.WriteLine($"Session expired.{msg}");
                    break;
                case CmdCode.Success:
                    break;
                default:
                    Console.WriteLine(msg);
                    break;
            }
            // The numeric value of the CmdCode becomes the process exit status.
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Works in outputFolder\CreoCmdTemp\&lt;number&gt;\&lt;model&gt; and leaves its results in
        /// outputFolder\InstanceParts\&lt;model&gt;. A part gives one file per family-table
        /// instance plus a copy of the generic; an assembly ('.asm.' in its name) gives a copy of
        /// each distinct part and a CSV. Any exception clears the connection and ends the process.
        /// </summary>
        private static void ExtractModelInfoFromFile(string creoFile, string outputFolder = "")
        {
            if (!creoFile.IsFile())
            {
                ExitWithCode(CmdCode.FileDoesNotExist, new FileNotFoundException($"'{creoFile}' is not a valid file").ToString());
            }
            creoFile = Path.GetFullPath(creoFile);
            // A name ending in '.prt' or containing '.prt.' or '.asm.' passes. A name ending in
            // '.asm' with no version number is rejected here.
            if (!creoFile.EndsWith(".prt", StringComparison.OrdinalIgnoreCase) && !creoFile.ToLower().Contains(".prt.") && !creoFile.ToLower().Contains(".asm."))
            {
                ExitWithCode(CmdCode.UnsupportedFileType, new InvalidOperationException($"{creoFile} is not a valid .prt or .asm file.").ToString());
            }
            if (outputFolder.IsBlank())
            {
                outputFolder = Directory.GetCurrentDirectory();
                OutL($"Setting default directory for output: {outputFolder}");
            }

            try
            {
                // A silent Ping leaves the new connection open for the retrieval below.
                if (sAsyncConnection == null)
                {
                    Ping(true);
                }

                int pModelType = -1;

                // Both checks run in turn. A path that contains both '.prt' and '.asm' ends up as
                // an assembly, because the second check overwrites the first.
                if (creoFile.ToLower().Contains(".prt"))
                {
                    sHandlingType = pfcls.EpfcModelType.EpfcMDL_PART;
                    pModelType = (int)sHandlingType;
                }
                if (creoFile.ToLower().Contains(".asm"))
                {
                    sHandlingType = pfcls.EpfcModelType.EpfcMDL_ASSEMBLY;
                    pModelType = (int)sHandlingType;
                }

                if (pModelType < 0)
                {
                    ExitWithCode(CmdCode.UnsupportedFileType, new InvalidOperationException($"{creoFile} is not a valid .prt or .asm file.").ToString());
                }

                pfcls.IpfcModelDescriptor pMdlDescr = new pfcls.CCpfcModelDescriptorClass().Create(pModelType, creoFile, null);
                sModel = sSession.RetrieveModel(pMdlDescr);

                // When Origin does not equal the descriptor's InstanceName, the model and its
                // dependencies are erased and the file is retrieved once more.
                if (sModel.Origin != pMdlDescr.InstanceName)
                {
                    sModel.EraseWithDependencies();
                    sModel = sSession.RetrieveModel(pMdlDescr);
                }

                // For example, outputFolder 'out', temporary folder 'CreoCmdTemp\4821' and model
                // 'BRACKET' give 'out\CreoCmdTemp\4821\BRACKET'.
                string sWorkingFolder = Path.Combine(outputFolder, sCreoTempFolder, sModel.InstanceName);

                Console.WriteLine($"+ Extracts instance info from model {sModel.InstanceName}");
                Console.WriteLine($"+ Setting working directory to '{sWorkingFolder}' temporarily.");

                if (Directory.Exists(sWorkingFolder))
                {
                    Console.WriteLine($"Files from {sWorkingFolder} is being reset.");
                }
                if (!Directory.Exists(sWorkingFolder)) { Directory.CreateDirectory(sWorkingFolder); }

                // The session's directory is saved before switching so it can be restored at the
                // end. The copies made below are then looked for in this folder by
                // RenameExtractedCreoParts and CopyToFolder.
                string sCurrDir = sSession.GetCurrentDirectory();
                sSession.ChangeDirectory(sWorkingFolder);

                string sTempModelName = sModel.InstanceName + sFamilyPartSuffix;
                // The limit is checked on the generic's copy name before any file is written.
                if (sTempModelName.Length > sFilenameLimit)
                {
                    ExitWithCode(CmdCode.FailedWithUnknownError, new NotSupportedException($"Filename '{sTempModelName}' length greater than {sFilenameLimit} is not supported.").ToString());
                }

                // Counted once per file before extraction. This covers the generic's copy for
                // parts, or the assembly run itself.
                sCreoPartsHandled++;
                sCreoFilesCreated++;

                string pVersion = "";

                //Only for Assembly files
                if (creoFile.ToLower().Contains(".asm."))
                {
                    // pVersion takes Origin's last extension, so 'frame.asm.3' gives '.3'. An
                    // Origin ending in '.asm' gives ''.
                    pVersion = sModel.Origin.EndsWith(".asm", StringComparison.OrdinalIgnoreCase) ? "" : (Path.GetExtension(sModel.Origin).ToLower());
                    pfcls.IpfcSolid pSolid = sModel as pfcls.IpfcSolid;
                    // sModelTable is static, so it is emptied here; otherwise parts from an
                    // earlier assembly in the same run would be counted again.
                    sModelTable.Clear();
                    ExtractAssemblyParts(pSolid);
                    // An empty table means the recursive walk found no part anywhere in the
                    // assembly tree.
                    if (sModelTable.Count == 0)
                    {
                        ExitWithCode(CmdCode.InvalidOrDamagedData, "Assembly file could not be read properly or corrupt!!!");
                    }
                    StringBuilder sCsvSB = new StringBuilder();
                    sCsvSB.AppendLine(PxCsvParams.GetCsvFieldnames());

                    // One CSV row per distinct part file and version. Each part file is copied
                    // from its Origin path into the working folder.
                    foreach (KeyValuePair<string, ModelDetails> pair in sModelTable)
                    {
                        ModelDetails mdl = pair.Value;
                        string newFilePath = Path.Combine(sWorkingFolder, mdl.FileName);
                        Console.Write($"+ Copying model instance as {mdl.FileName}...");
                        File.Copy(mdl.FilePath, newFilePath, overwrite: true);
                        Console.WriteLine("Done.");
                        // The part name is the text before '.prt.', so 'bolt.prt.2' gives 'bolt'.
                        // A name without '.prt.' stays whole.
                        string name = mdl.FileName.Split(new string[] { ".prt." }, StringSplitOptions.None)[0];
                        // A part without a material or thickness parameter gets a placeholder text
                        // in its CSV row instead of an empty field.
                        string material = mdl.Parameters.ContainsKey("PTC_MASTER_MATERIAL") ? mdl.Parameters["PTC_MASTER_MATERIAL"] : "<UNKNOWN_MATERIAL>";
                        string thickness = mdl.Parameters.ContainsKey("SMT_THICKNESS") ? mdl.Parameters["SMT_THICKNESS"] : "<UNKNOWN_THICKNESS>";
                        PxCsvParams pxCsvParams = new PxCsvParams(name, mdl.Quantity.ToString(), material, thickness);
                        sCsvSB.AppendLine(pxCsvParams.ToString());
                    }
                    // The CSV is written straight into the final InstanceParts folder, not into
                    // the temporary folder.
                    string dirLocaction = Path.Combine(outputFolder, "InstanceParts", sModel.InstanceName);
                    if (!Directory.Exists(dirLocaction)) { Directory.CreateDirectory(dirLocaction); }
                    File.WriteAllText(Path.Combine(dirLocaction, $"{sModel.InstanceName}.csv"), sCsvSB.ToString());
                }
                else
                {
                    // For example, Origin 'bracket.prt.5' gives '.5', which
                    // RenameExtractedCreoParts puts after '.prt'. An Origin ending in '.prt' gives
                    // ''.
                    pVersion = sModel.Origin.EndsWith(".prt", StringComparison.OrdinalIgnoreCase) ? "" : (Path.GetExtension(sModel.Origin).ToLower());
                    // Saves the generic model under its own name plus '_px'.
                    sModel.Copy(sTempModelName, null);
                    // Each family-table row yields one instance below; a part with no rows only
                    // keeps the generic's copy.
                    pfcls.CpfcFamilyTableRows pfcFamTableRows = (sModel as pfcls.IpfcFamilyMember).ListRows();
                    IEnumerator pfcFamEnumerator = pfcFamTableRows.GetEnumerator();
                    if (pfcFamTableRows.Count > 0)
                    {
                        while (pfcFamEnumerator.MoveNext())
                        {
                            pfcls.IpfcModel pInstance = (pfcFamEnumerator.Current as pfcls.IpfcFamilyTableRow).CreateInstance();
                            // Splitting once on '<generic>_' keeps the text after that prefix. For
                            // example, generic 'PART_N' with instance 'PART_N_1_0018' gives
                            // '1_0018'. An instance name without the prefix stays whole, because
                            // the empty entries are removed.
                            sTempModelName = pInstance.InstanceName.Split(new string[] { sModel.InstanceName + "_" }, 2, StringSplitOptions.RemoveEmptyEntries)[0]; //Example- part_N_1_0018. Remove prefix part_N_
                            Console.Write($"+ Copying model instance as {sTempModelName}...");
                            sTempModelName = sTempModelName + sFamilyPartSuffix;
                            // The name is printed again only when the instance already carries the
                            // '_px' suffix itself.
                            bool isSameName = string.Equals(sTempModelName, pInstance.InstanceName);
                            if (isSameName)
                            {
                                Console.WriteLine(sTempModelName);
                            }
                            // The limit is checked for each instance after the suffix is added.
                            if (sTempModelName.Length > sFilenameLimit)
                            {
                                ExitWithCode(CmdCode.FailedWithUnknownError, new NotSupportedException($"Instance filename '{sTempModelName}' length greater than {sFilenameLimit} is not supported.").ToString());
                            }
                            if (File.Exists(sTempModelName))
                            {
                                File.Delete(sTempModelName);
                            }
                            pInstance.Copy(sTempModelName, null);
                            sCreoFilesCreated++;
                            Console.WriteLine("Done.");
                            // The instance is erased from the session once its copy has been
                            // written and counted.
                            pInstance.Erase();
                        }
                    }
                    else
                    {
                        Console.WriteLine("+ No instance found for this model...");
                    }
                    // Renames every part file in the working folder. partName ends in '-', and the
                    // assembly flag is false because only parts reach this branch.
                    RenameExtractedCreoParts(sWorkingFolder, pVersion, sModel.InstanceName + "-", sHandlingType == pfcls.EpfcModelType.EpfcMDL_ASSEMBLY);
                }

                // Restores the session directory. If the saved directory was itself a temporary
                // folder of this run, the Documents folder is used instead.
                if (!string.IsNullOrEmpty(sCurrDir))
                {
                    if (sCurrDir.Contains(sCreoTempFolder))
                        sCurrDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    Console.WriteLine($"+ Setting working directory back to '{sCurrDir}'.");
                    sSession.ChangeDirectory(sCurrDir);
                }

                if (!string.IsNullOrEmpty(outputFolder))
                {
                    // Moves the versioned part and assembly files from the temporary folder into
                    // InstanceParts\<model>; the temporary folder is not deleted.
                    outputFolder = Path.Combine(outputFolder, "InstanceParts", sModel.InstanceName);
                    CopyToFolder(sWorkingFolder, outputFolder);
                }
                // Each file handled ends by erasing its model and disconnecting.
                DisconnectSession();
            }
            catch (Exception e)
            {
                // Clearing sAsyncConnection first means DisconnectSession inside ExitWithCode only
                // erases the model and skips Disconnect.
                sAsyncConnection = null;
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// One row of sModelTable: a part's file name and full origin path, how often it occurs in
        /// the assembly tree, and its parameters as text.
        /// </summary>
        private class ModelDetails
        {
            public string FileName { get; set; }
            public string FilePath { get; set; }
            public int Quantity { get; set; }
            public Dictionary<string, string> Parameters { get; set; }
        }

        private static readonly Dictionary<string, ModelDetails> sModelTable = new Dictionary<string, ModelDetails>();

        /// <summary>
        /// Depth-first walk of an assembly. A part is added to sModelTable or has its quantity
        /// raised. Anything else has its component features listed and each component model walked
        /// recursively. For example, an assembly using bolt.prt twice, plus a subassembly with one
        /// more bolt, gives a quantity of 3.
        /// </summary>
        private static void ExtractAssemblyParts(pfcls.IpfcSolid model)
        {
            if ((model as pfcls.IpfcModel).Type == pfcls.EpfcModelType.EpfcMDL_PART)
            {
                pfcls.IpfcModel part = (model as pfcls.IpfcModel);
                string key = $"{part.FileName}.{part.Descr.FileVersion}";
                if (!sModelTable.ContainsKey(key))
                {
                    // The first occurrence fixes the file name, path and parameters; later
                    // occurrences only raise Quantity.
                    ModelDetails mdlDtls = new ModelDetails
                    {
                        FileName = Path.GetFileName(part.Origin),
                        FilePath = part.Origin,
                        Quantity = 1,
                        Parameters = GetParameters(part)
                    };
                    sModelTable.Add(key, mdlDtls);
                }
                else
                {
                    sModelTable[key].Quantity++;                    
                }
            }
            else
            {
                pfcls.IpfcFeatures pComponentFeats = model.ListFeaturesByType(false, pfcls.EpfcFeatureType.EpfcFEATTYPE_COMPONENT);
                if (pComponentFeats != null)
                {
                    for (int i = 0; i < pComponentFeats.Count; i++)
                    {
                        pfcls.IpfcModelDescriptor pModelDesc = (pComponentFeats[i] as pfcls.IpfcComponentFeat).ModelDescr;
                        pfcls.IpfcSolid pSolid = (pfcls.IpfcSolid)sSession.GetModelFromDescr(pModelDesc);
                        // A component whose model lookup returns null is skipped, along with
                        // everything below it.
                        if (pSolid != null)
                        {
                            ExtractAssemblyParts(pSolid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// true gives the bare version string for the 'version' task; false gives the labelled form
        /// shown in help.
        /// </summary>
        private static string GetAppVersion(bool isOnlyBuildNumber = false)
        {
            return isOnlyBuildNumber ? $"{CreoCmdVersion}" : $"Creo.Cmd [version: {CreoCmdVersion}]";
        }

        private static string GetCreoVersion(string creoPath)
        {
            string pVersion = "";
            try
            {
                // Takes the path text after the first 'Creo ' up to the next backslash, so
                // '...\Creo X\Common Files\...' gives 'X'. A path without 'Creo ' fails on index
                // 1, and the catch leaves ''.
                pVersion = creoPath.Split(new string[] { "Creo " }, StringSplitOptions.RemoveEmptyEntries)[1].Split('\\')[0].Trim();
            }
            catch {  /* Ignore */ }
            return pVersion;
        }

        /// <summary>
        /// Returns each parameter as text keyed by its name. discr 0 to 4 select string, integer,
        /// boolean, double and note values; other kinds are skipped. A duplicate name or any API
        /// error stops the walk and returns what was gathered so far.
        /// </summary>
        private static Dictionary<string, string> GetParameters(pfcls.IpfcModel model)
        {
            Dictionary<string, string> paramPairs = new Dictionary<string, string>();
            try
            {
                IEnumerator pfcParamEnumerator = (model as pfcls.IpfcParameterOwner).ListParams().GetEnumerator();
                while (pfcParamEnumerator.MoveNext())
                {
                    pfcls.IpfcParameter pfcParam = pfcParamEnumerator.Current as pfcls.IpfcParameter;
                    pfcls.IpfcParamValue pfcParamValue = pfcParam.GetScaledValue();
                    // The name is read through late binding with GetProperty instead of a typed
                    // member.
                    string pfcParamName = GetProperty(pfcParam, "Name").ToString();
                    switch (pfcParamValue.discr)
                    {
                        case 0:
                            paramPairs.Add(pfcParamName, pfcParamValue.StringValue.Trim());
                            break;
                        case 1:
                            paramPairs.Add(pfcParamName, pfcParamValue.IntValue.ToString());
                            break;
                        case 2:
                            paramPairs.Add(pfcParamName, pfcParamValue.BoolValue.ToString());
                            break;
                        case 3:
                            paramPairs.Add(pfcParamName, pfcParamValue.DoubleValue.ToString());
                            break;
                        case 4:
                            paramPairs.Add(pfcParamName, pfcParamValue.NoteId.ToString());
                            break;
                    }
                }
                return paramPairs;
            }
            catch
            {
                return paramPairs;
            }
        }

        /// <summary>
        /// Reads a property by name through the C# runtime binder, the same lookup as
        /// ((dynamic)target).Name. A missing member throws RuntimeBinderException.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            var binder = Microsoft.CSharp.RuntimeBinder.Binder.GetMember(CSharpBinderFlags.None, name, target.GetType(), new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) });
            var site = System.Runtime.CompilerServices.CallSite<Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(binder);
            return site.Target(site, target);
        }

        /// <summary>
        /// Attaches to a running Creo session first and starts a new one from CreoPath only if that
        /// fails. If starting also fails, the process ends with
        /// ApplicationInstalledButConnectionFailed. Silent mode leaves the connection open for the
        /// caller.
        /// </summary>
        private static bool Ping(bool isSilent=false)
        {
            string pCreoPath = CreoPath;
            // Guards the case where CreoPath returns an empty path; the process then ends with
            // ApplicationNotInstalled.
            if (string.IsNullOrEmpty(pCreoPath))
            {
                Console.WriteLine("Run vb_api_register.bat from PTC installed directory in Admin mode and try again.");
                ExitWithCode(CmdCode.ApplicationNotInstalled);
            }
            OutL($"+ PTC installed at: {pCreoPath}");

            // A new connection factory is made on every call, so earlier connection objects are
            // not reused.
            sCpfcAsyncConnection = new pfcls.CCpfcAsyncConnectionClass();
            OutL("+ Trying to establish existing connection...");
            try
            {
                sAsyncConnection = sCpfcAsyncConnection.Connect();
                sSession = sAsyncConnection.Session as pfcls.IpfcBaseSession;
            }
            catch (Exception e)
            {
                OutL($"Connection failed with error: {Environment.NewLine}{e.ToString()}");
                OutL(string.Empty);
                sAsyncConnection = null;
            }

            if (sAsyncConnection == null)
            {
                try
                {
                    OutL("+ Trying to create a new connection...");
                    // Starts Creo from the executable found in the registry, then takes its
                    // session.
                    sAsyncConnection = sCpfcAsyncConnection.Start(CreoPath, ".");
                    sSession = sAsyncConnection.Session as pfcls.IpfcBaseSession;
                }
                catch (Exception e)
                {
                    OutL($"Connection failed with error: {Environment.NewLine}{e.ToString()}");
                    OutL(string.Empty);
                    ExitWithCode(CmdCode.ApplicationInstalledButConnectionFailed, e.ToString());
                    sAsyncConnection = null;
                }
            }

            // True whenever either attempt produced a connection object.
            bool sResult = sAsyncConnection != null;
            if (sResult && !isSilent)
            {
                Console.WriteLine(GetCreoVersion(CreoPath));
                Console.WriteLine($"SessionID={sSession.ConnectionId}");
            }
            if (sAsyncConnection != null)
            {
                //Disconnect session
                //Don't always disconnect session for new launches else there isn't any connection present
                //when there will be a need to continue work as this routine will determine that as a fail....
                try
                {
                    if (!isSilent)
                    {
                        sAsyncConnection.Disconnect();
                    }
                }
                catch { /* Ignore */ }
            }
            return sResult;
        }

        /// <summary>
        /// The format widths -25 and -20 left-align the task and option columns. Continuation rows
        /// leave those columns empty so descriptions wrap under one another.
        /// </summary>
        private static void PrintHelp()
        {
            Console.WriteLine(GetAppVersion());
            Console.WriteLine();
            Console.WriteLine("Description:");
            Console.WriteLine($"This Fennoza extension is used to extract Familiy-Table and Assembly parts using Creo automation APIs.");
            Console.WriteLine($"(c) 2022 Lanmetec. All rights reserved.");
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("Creo.Cmd.exe <Task Name> <Options>");
            Console.WriteLine();
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "Task Name", "Options", "Description");
            Console.WriteLine("----------------------------------------------------------------------");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "Ping", "", "Checks connection with Creo");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "Parametric application.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "ExtractFamilyInstances", "<filename-path>", "Extracts and Saves");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "all Creo part instances as separate file.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "/D <directory-path>", "Gets all Creo files (*.prt.*) from Directory");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "and extracts it's instances as separate file.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "/DS <directory-path>", "Same as /D <directory-path>");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "but searches inside subdirectories too.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "Version", "", "Prints the version of the tool.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "Reset", "", "Forcibly closes all active Creo instances.");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "", "", "");
            Console.WriteLine("{0,-25} | {1,-20} | {2,-12}", "Help", "", "Prints this page.");
            Console.WriteLine("----------------------------------------------------------------------");
        }

        /// <summary>
        /// Prints the model's material and each parameter, using the same discr mapping as
        /// GetParameters. Here an unknown value kind is reported instead of skipped, and any error
        /// ends the process. The cast to IpfcPart expects a part model.
        /// </summary>
        private static void PrintParameters(pfcls.IpfcModel model, bool isInstance = false)
        {
            try
            {
                string mat = "";
                string partName = "";

                pfcls.IpfcMaterial material = (model as pfcls.IpfcPart).CurrentMaterial;
                if (material != null)
                {
                    mat = material.Name;
                }

                pfcls.IpfcParameterOwner modelParamsOwner = model as pfcls.IpfcParameterOwner;
                pfcls.CpfcParameters pfcParams = modelParamsOwner.ListParams();
                partName = GetProperty(modelParamsOwner, "FileName").ToString();
                string tag = isInstance ? "MODEL INSTANCE" : "MODEL";
                Console.WriteLine($"+ Reading all parameters... (for {tag} Partname: '{partName}' with Material: '{mat}')...");

                IEnumerator pfcParamEnumerator = pfcParams.GetEnumerator();
                Console.WriteLine("-----------------------------------PARAMETERS------------------------------------");
                while (pfcParamEnumerator.MoveNext())
                {
                    pfcls.IpfcParameter pfcParam = pfcParamEnumerator.Current as pfcls.IpfcParameter;
                    pfcls.IpfcParamValue pfcParamValue = pfcParam.GetScaledValue();
                    string pfcParamName = GetProperty(pfcParam, "Name").ToString();
                    switch (pfcParamValue.discr)
                    {
                        case 0:
                            Console.WriteLine($"{pfcParamName}: {pfcParamValue.StringValue.Trim()}");
                            break;
                        case 1:
                            Console.WriteLine($"{pfcParamName}: {pfcParamValue.IntValue}");
                            break;
                        case 2:
                            Console.WriteLine($"{pfcParamName}: {pfcParamValue.BoolValue}");
                            break;
                        case 3:
                            Console.WriteLine($"{pfcParamName}: {pfcParamValue.DoubleValue}");
                            break;
                        case 4:
                            Console.WriteLine($"{pfcParamName}: {pfcParamValue.NoteId}");
                            break;
                        default:
                            Console.WriteLine($"No match type found for descr {pfcParamValue.discr}");
                            break;
                    }
                }
                Console.WriteLine("---------------------------------------------------------------------------------");
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// Next excludes max, so (1000, 10000) yields four-digit values only.
        /// </summary>
        private static string RandomNumber(int min, int max)
        {
            var randnum = new Random();
            return $"{randnum.Next(min, max)}";
        }

        /// <summary>
        /// For each '*.asm.*' file in dirPath the new name is built from the path before the first
        /// '.asm'. With '_px' present, that suffix and all text after it are cut and the rest
        /// upper-cased. Otherwise the text from the last match of assemblyName onward is
        /// upper-cased. '.asm' plus creoVersion is then appended and the file is moved.
        /// </summary>
        private static void RenameExtractedCreoAssemblies(string dirPath, string creoVersion, string assemblyName)
        {
            try
            {
                string[] pCreoFiles = Directory.GetFiles(dirPath, "*.asm.*");
                foreach (string file in pCreoFiles)
                {
                    var findstr = ".asm";
                    var replacedstr = ".asm" + creoVersion;
                    // This is the full path, directory included, so the ToUpper calls below change
                    // the folder part too.
                    var removedstr = file.Split(new string[] { findstr }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string query = "";

                    int pIndex = removedstr.LastIndexOf(sFamilyPartSuffix, StringComparison.OrdinalIgnoreCase);
                    if ((!string.IsNullOrEmpty(removedstr)) && pIndex != -1)
                    {
                        removedstr = removedstr.Substring(0, pIndex).ToUpper();
                    }
                    else
                    {
                        pIndex = removedstr.LastIndexOf(assemblyName, StringComparison.OrdinalIgnoreCase);
                        if ((!string.IsNullOrEmpty(removedstr)) && pIndex != -1)
                        {
                            query = removedstr.Substring(pIndex).ToUpper();
                            removedstr = removedstr.Substring(0, pIndex).Replace(assemblyName.ToLower(), "") + query;
                        }
                    }

                    removedstr = removedstr + replacedstr;
                    int cutIndex = file.IndexOf(".asm");
                    // When the file's name before '.asm' already equals the upper-cased query, an
                    // existing target is not deleted before the move.
                    bool isSameFileName = string.Equals(Path.GetFileName(file.Substring(0, cutIndex)).ToUpper(), query, StringComparison.OrdinalIgnoreCase);
                    if (!isSameFileName && File.Exists(removedstr))
                    {
                        File.Delete(removedstr);
                    }
                    File.Move(file, removedstr);
                    OutL($"+ File name is renamed to '{Path.GetFileName(removedstr)}'.");
                }
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// Builds each new part name the same way as the assembly rename. For example,
        /// 'W\bracket_px.prt.1' with creoVersion '.5' becomes 'W\BRACKET.prt.5': '_px' is cut, the
        /// rest upper-cased, then '.prt.5' appended. Names without '_px' keep everything, with the
        /// text from the last partName match upper-cased.
        /// </summary>
        private static void RenameExtractedCreoParts(string dirPath, string creoVersion, string partName, bool IsFromAssemblies = false)
        {
            try
            {
                string[] pCreoFiles = Directory.GetFiles(dirPath, "*.prt.*");
                foreach (string file in pCreoFiles)
                {
                    var findstr = ".prt";
                    var replacedstr = ".prt" + creoVersion;
                    var removedstr = file.Split(new string[] { findstr }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    string query = "";

                    int pIndex = removedstr.LastIndexOf(sFamilyPartSuffix, StringComparison.OrdinalIgnoreCase);
                    if ((!string.IsNullOrEmpty(removedstr)) && pIndex != -1)
                    {
                        removedstr = removedstr.Substring(0, pIndex).ToUpper();
                    }
                    else
                    {
                        //For familytable created parts
                        pIndex = removedstr.LastIndexOf(partName, StringComparison.OrdinalIgnoreCase);
                        if ((!string.IsNullOrEmpty(removedstr)) && pIndex != -1)
                        {
                            query = removedstr.Substring(pIndex, removedstr.Length - pIndex).ToUpper();
                            // For example, 'W\bracket-a1' with partName 'BRACKET-' gives query
                            // 'BRACKET-A1' and the result 'W\BRACKET-A1'.
                            removedstr = removedstr.Substring(0, pIndex).Replace(partName.ToLower(), "") + query;
                        }
                    }

                    int cutIndex = file.IndexOf(".prt");
                    string temp = Path.GetFileName(file.Substring(0, cutIndex)).ToUpper();

                    removedstr = removedstr + replacedstr;
                    // When the file name already equals the query, an existing target is left in
                    // place rather than deleted before File.Move.
                    bool isSameFileName = string.Equals(temp, query, StringComparison.OrdinalIgnoreCase);
                    if (!isSameFileName && File.Exists(removedstr))
                    {
                        File.Delete(removedstr);
                    }
                    File.Move(file, removedstr);
                    OutL($"+ File name is renamed to '{Path.GetFileName(removedstr)}'.");
                }
            }
            catch (Exception e)
            {
                ExitWithCode(CmdCode.FailedWithUnknownError, e.ToString());
            }
        }

        /// <summary>
        /// Force-kills the Creo helper processes and their child processes in a fixed order; app
        /// picks the first step, from 1 to 4, and each step falls through to the next. If a step's
        /// taskkill exits with code 128, the chain restarts at the following step. For example, a
        /// failure on nmsd.exe leaves app at 2 and calls Reset(3). Any other failure ends the chain
        /// silently.
        /// </summary>
        private static void Reset(int app = 1)
        {
            // Sits outside the try, so an exception from Disconnect reaches the caller and no
            // process is killed.
            sAsyncConnection?.Disconnect();
            try
            {
                if (app == 1)
                {
                    RunConsoleApp($"taskkill", "/F /IM pfclscom.exe /T", Directory.GetCurrentDirectory());
                    OutL($"pfclscom.exe is closed.");
                    app = 2;
                }
                if (app == 2)
                {
                    RunConsoleApp($"taskkill", "/F /IM nmsd.exe /T", Directory.GetCurrentDirectory());
                    OutL($"nmsd.exe is closed.");
                    app = 3;
                }
                if (app == 3)
                {
                    RunConsoleApp($"taskkill", "/F /IM pro_comm_msg.exe /T", Directory.GetCurrentDirectory());
                    OutL($"pro_comm_msg.exe is closed.");
                    app = 4;
                }
                if (app == 4)
                {
                    RunConsoleApp($"taskkill", "/F /IM xtop.exe /T", Directory.GetCurrentDirectory());
                    OutL($"xtop.exe is closed.");
                }
            }
            catch (Exception e)
            {
                //Reset app which failed to close till all the apps are closed
                if (e.ToString().Contains("Process returned error: 128"))
                    Reset(app + 1);
            }
        }

        /// <summary>
        /// Runs a hidden process and gathers its stdout and stderr lines into one list in arrival
        /// order. A non-zero exit code becomes an exception whose message carries the code, which
        /// Reset matches on.
        /// </summary>
        private static string[] RunConsoleApp(string process, string arguments, string workingFolder)
        {
            var output = new List<string>();

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = process,
                Arguments = arguments,
                WorkingDirectory = workingFolder,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            var processObj = System.Diagnostics.Process.Start(startInfo);
            if (processObj == null)
            {
                throw new Exception($"Unable to execute '{process}'");
            }

            void readStdOut(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                    output.Add(e.Data);
            }

            void readStdErr(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                    output.Add(e.Data);
            }

            processObj.OutputDataReceived += readStdOut;
            processObj.ErrorDataReceived += readStdErr;

            // The asynchronous reads start before WaitForExit, so a child that fills its output
            // pipes cannot block while this method waits.
            processObj.BeginOutputReadLine();
            processObj.BeginErrorReadLine();

            // The parameterless wait also waits for the redirected output events to finish, so the
            // list is complete afterwards.
            processObj.WaitForExit();
            if (processObj.ExitCode != 0)
            {
                throw new Exception($"Process returned error: {processObj.ExitCode}");
            }
            processObj.Close();

            return output.ToArray();
        }

        #endregion Private

        /// <summary>
        /// One CSV row of four values in the same order as the header. Values are written as they
        /// are, without quoting or escaping.
        /// </summary>
        private class PxCsvParams
        {
            private string PartName { get; set; }
            private string Quantity { get; set; }
            private string Material { get; set; }
            private string Thickness { get; set; }

            public PxCsvParams(string _partName, string _quantity, string _material, string _thickness) 
            {
                this.PartName = _partName;
                this.Quantity = _quantity;
                this.Material = _material;
                this.Thickness = _thickness;
            }

            public static string GetCsvFieldnames()
            {
                return "PartName,Quantity,Material,Thickness";
            }

            public override string ToString()
            {
                return $"{PartName},{Quantity},{Material},{Thickness}";
            }

        } //Custom CSV Parameters for Fennoza
    }
}
