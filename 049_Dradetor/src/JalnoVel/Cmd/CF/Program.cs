/*
 * On the CodeFinish command, this program adds matching attachment files to a zip archive given as
 * input, then copies that archive to an output path. Main parses the command, and ParseArgs
 * separates -Key=Value options from positional paths. Do gathers files from the Beldavex
 * attachment folder and an optional PDF report, keeps only extensions in the content-type table,
 * builds JSON metadata with CreateJsonFile and writes everything in through AddFiletoZip. The
 * input archive is changed in place before the copy. Every path through Main returns a CmdCode as
 * the exit value.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using Dradetor.Tools;

namespace JalnoVel.Cmd.CF {
   class Program {

      /// <summary>
      /// Printed by PrintVersion as the first line of the Version output.
      /// </summary>
      static readonly int Version = 2;
      static int Main(string[] args) {
         // Running with no arguments counts as success and does nothing.
         if (args.Length == 0) {
            return CmdCode.Success.ToInt();
         }

         // The match ignores case, so "codefinish" selects CodeFinish; an unknown name returns
         // UnsupportedCommand.
         if (!Enum.TryParse(args[0], true, out CmdOp command)) {
            return CmdCode.UnsupportedCommand.ToInt();
         }

         try {
            // Reset and PreImport parse but have no case here, so they fall through to Success.
            switch (command) {
               case CmdOp.Version:
                  PrintVersion();
                  break;
               case CmdOp.GetArgs:
               case CmdOp.Ping:
                  PrintArgs();
                  break;
               case CmdOp.CodeFinish: {
                  // ParseArgs removes the option entries from list, leaving the positional
                  // arguments: the first is the input archive and the second the output path, each
                  // null if absent.
                  List<string> list = args.Skip(1).ToList();
                  var dict = ParseArgs(list);
                  return Do(list.FirstOrDefault(), list.Skip(1).FirstOrDefault(), dict).ToInt();
               }
            }
         }
         catch (Exception ex) {
            // Any exception lands here as FailedWithUnknownError, including a missing option key
            // in Do.
            Console.WriteLine("Error: " + ex.Message);
            return CmdCode.FailedWithUnknownError.ToInt();
         }

         return CmdCode.Success.ToInt();

      }

      /// <summary>
      /// Allowed attachment extensions, without the dot and in any case, mapped to the ContentType
      /// written into the metadata; Do filters on these keys, so CreateJsonFile's lookup always
      /// finds one.
      /// </summary>
      static readonly Dictionary<string, string> mContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
         { "json","text/plain"},
         { "png","image/png"},
         { "stl","text/plain"},
         { "pdf","application/pdf"},
         { "bmp","image/bmp"},
         { "gif","image/gif"},
         { "jpg","image/jpg"},
         { "jpeg","image/jpeg"},
         { "tif","image/tif"},
         { "tiff","image/tiff" },
         { "txt","text/plain" }
      };

      static CmdCode Do(string infile, string outfile, Dictionary<string, object> args) {

         var sb = new StringBuilder();

         // Name matches * beldavex attachments 
         string filename = Path.GetFileNameWithoutExtension(infile);
         List<string> list = new List<string>();

         // Get beldavex attachments
         bool DoAttachNCReport = false;
         // A missing key throws; text that does not parse leaves the value false.
         bool.TryParse(args["DoAttachNCReport"].ToString(), out DoAttachNCReport);

         string beldavexAttachments = args["BeldavexAttachment"].ToString();
         string pdfReportDir = args["PDFReportDir"]?.ToString() ?? "";
         if (!string.IsNullOrEmpty(beldavexAttachments)) {
            // Matches any file whose name ends with the input's base name plus an extension, e.g.
            // input P1.zip picks up A_P1.png.
            list.AddRange(Directory.GetFiles(beldavexAttachments, "*" + filename + ".*"));
         }

         // Attach NC Report
         if (string.IsNullOrEmpty(pdfReportDir) || !Directory.Exists(pdfReportDir)) {
            DoAttachNCReport = false;  // Directory does not exist
         }

         if (DoAttachNCReport) {
            string NCReport = Path.Combine(pdfReportDir, filename + ".pdf");
            if (File.Exists(NCReport)) {
               list.Add(NCReport);
            }
         }

         // The extension is looked up without its dot, so report.PDF passes through the
         // case-insensitive table while a .dwg file is dropped.
         list = list.Where(x => mContentTypes.ContainsKey(Path.GetExtension(x).Trim('.'))).ToList();
         if (list.Count > 0) {
            CreateJsonFile(sb, list);
            if (AddFiletoZip(infile, list, sb) < 0) {
               return CmdCode.FailedWithUnknownError;
            }
         }
         
         // Also reached when no attachments were found, so the output is then a plain copy;
         // otherwise it holds the entries just written into infile.
         File.Copy(infile, outfile, true);
         return CmdCode.Success;
      }

      private static int AddFiletoZip(string infile, IEnumerable<string> files, StringBuilder sb) {

         try {
            // FileMode.Open requires the input to exist; Update mode lets entries be added and
            // deleted in place.
            using (var bom = new FileStream(infile, FileMode.Open)) {
 
                  using (ZipArchive archive = new ZipArchive(bom, ZipArchiveMode.Update)) {
                     foreach (var file in files) {
                        if (!string.IsNullOrEmpty(file)) {
                           ZipArchiveEntry readmeEntry = archive.CreateEntry("Attachments/" + Path.GetFileName(file));
                           using (var stream = readmeEntry.Open()) {
                              var bytes = File.ReadAllBytes(file);
                              stream.Write(bytes, 0, bytes.Length);
                           }
                        }
                     }

                  // Deleting first keeps a single metadata entry when the archive already has one.
                  archive.GetEntry("AttachmentsMetaData.json")?.Delete();
                     var readmeEntry1 = archive.CreateEntry("AttachmentsMetaData.json");
                     using (var stream = readmeEntry1.Open()) {
                        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
                        stream.Write(bytes, 0, bytes.Length);
                     }
                  }

            }
            return 1;
         }
         catch {
            // Any failure, such as an input that is not a zip or an unreadable attachment, becomes
            // -1, which Do reports as FailedWithUnknownError.
            return -1;
         }

      }

      private static StringBuilder CreateJsonFile(StringBuilder sb, IEnumerable<string> files) {
         sb.Append("{\n \"BendingProgramAttachmentsMetaData\": [\n");

         foreach (var item in files) {
            sb.AppendLine("    {");
            sb.AppendLine("    \"ContentType\": \"" + mContentTypes[Path.GetExtension(item).Trim('.')] + "\",");
            sb.AppendLine("    \"FileName\": \"" + Path.GetFileName(item) + "\",");
            sb.AppendLine("    \"OriginalFileLocation\": \"" + Path.GetDirectoryName(item).Replace('\\','/')  + "/\",");
            sb.AppendLine("    \"IsLinked\": false");
            sb.AppendLine("    },");
         }

         // Every object ends with "},", so trimming trailing commas and line breaks removes the
         // last object's comma before the array closes, e.g. "    },\r\n" becomes "    }".
         var output = sb.ToString().TrimEnd(new char[] { ',', '\n', '\r' });
         sb.Clear();
         sb.Append(output);
         sb.AppendLine();
         sb.AppendLine("  ],");

         sb.AppendLine("  \"VersionInfo\": {");
         sb.AppendLine("   \"FileFormatVersion\": 2,");
         sb.AppendLine("   \"ProgramVersion\": \"1.0\"");
         sb.AppendLine(" }\n}");

         return sb;
      }

      private static byte[] GetAllBytes(BinaryReader binaryReader) {
         const int bufferSize = 4096;
         using (var ms = new MemoryStream()) {
            byte[] buffer = new byte[bufferSize];
            int count;
            while ((count = binaryReader.Read(buffer, 0, buffer.Length)) != 0)
               ms.Write(buffer, 0, count);
            return ms.ToArray();
         }
      }

      /// <summary>
      /// The loop walks from the end so that RemoveAt does not shift items not yet visited. An
      /// argument such as -Key=Value becomes dict["Key"]="Value" and is removed from args, while
      /// other arguments stay. With a repeated key the earliest one wins, because it is assigned
      /// last.
      /// </summary>
      private static Dictionary<string, object> ParseArgs(List<string> args) {
         Dictionary<string, object> dict = new Dictionary<string, object>();

         for (int i = args.Count - 1; i >= 0; i--) {
            string arg = args[i];
            if (arg[0] == '-') {
               arg = arg.TrimStart('-');
               var items = arg.Split('=');
               if (items.Length >= 2) {
                  args.RemoveAt(i);
                  dict[items.First()] = items.LastOrDefault();
               }
            }
         }
         return dict;
      }

      private static void PrintArgs() {
         // The keys in these lines must match the option names Do looks up.
         Console.WriteLine("BeldavexAttachment,Beldavex Attachment,string,=");
         Console.WriteLine("DoAttachNCReport,Attach NC Report,bool,=false");
         Console.WriteLine("PDFReportDir,PDF Location,string,hidden=$OutDir");

      }

      private static void PrintVersion() {
         Console.WriteLine(string.Format("{0}", Version));
         // Formatting the enum yields its name, so this prints CodeFinish=Bend.
         Console.WriteLine(string.Format("{0}=Bend", CmdOp.CodeFinish));
      }

   }

} // JalnoVel.Cmd.CF
