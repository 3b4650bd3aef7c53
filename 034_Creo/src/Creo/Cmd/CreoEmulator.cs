/*
 * Imitates the Creo command-line tool without a running host: Ping prints a fixed session id and
 * Reset does nothing. ExtractInstances copies numbered part files from a folder beside the source
 * into a new output folder.
 */
using Dradetor.Tools;

namespace Creo.Cmd;

class CreoEmulator : CreoApp
{
    public override CmdCode Ping()
    {
        Console.WriteLine("SessionID=<Emulation>");
        return CmdCode.Success;
    }

    public override CmdCode ExtractInstances(string src, string dest)
    {
        if (!src.IsFile())
        {
            OutL($"'{src}' is not a valid creo part.");
            return CmdCode.FileDoesNotExist;
        }

        // A blank destination falls back to the process working directory.
        if (dest.IsBlank())
        {
            dest = Directory.GetCurrentDirectory();
            OutL($"Setting default directory for output: {dest}");
        }

        var directory = "";
        var name = Path.GetFileNameWithoutExtension(src);

        // Only a numbered part qualifies: for "C:\parts\bracket.prt.3", name is "bracket.prt" and
        // the final '3' is a digit.
        if (name.EndsWithIC(".prt") && char.IsNumber(src, src.Length - 1))
        {
            // Expand Family Members
            name = Path.ChangeExtension(name, null);
            // Here name becomes "bracket", so instances are read from "C:\parts\bracket".
            directory = Path.Combine(Path.GetDirectoryName(src)!, name);
        }
        else
        {
            OutL($"'{src}' is not a valid creo part.");
            return CmdCode.UnsupportedFileType;
        }

        if (directory.IsBlank())
        {
            return CmdCode.FailedWithUnknownError;
        }

        if (dest.IsBlank())
        {
            dest = Directory.GetCurrentDirectory();
        }

        // Output goes to a subfolder named after the part, e.g. dest\bracket.
        dest = Path.Combine(dest, name);
        Directory.CreateDirectory(dest);

        // Matching files are copied under their own names, overwriting existing copies.
        var files = Directory.GetFiles(directory, "*.prt.*");

        foreach (var file in files)
        {
            name = Path.GetFileName(file);
            var outputFile = Path.Combine(dest, name);
            File.Copy(file, outputFile, true);
            OutL($"Created '{outputFile}'");
        }

        return CmdCode.Success;
    }

    public override void ResetConnection()
    {
        // No Operation
    }
}
