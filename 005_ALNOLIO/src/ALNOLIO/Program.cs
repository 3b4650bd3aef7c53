using System.Globalization;
using System.Text;
using System.Text.Json;
using Dradetor.Tools;
using ALNOLIO.Schema;

namespace ALNOLIO;

class Program
{
    static readonly string Customer = "Example Customer";
    static readonly string SymbolTestPart = "TestTeil";

    static Program()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
    }

    static int Main(string[] args)
    {
        if (args.Length == 0)
            return CmdCode.UnsupportedCommand.ToInt();

        if (!Enum.TryParse<CmdOp>(args[0], out var op))
            return CmdCode.UnsupportedCommand.ToInt();

        switch (op)
        {
            case CmdOp.Ping:
                break;

            case CmdOp.Version:
                PrintVersion();
                break;

            case CmdOp.PreImport:
                if (args.Length < 3)
                    return CmdCode.UnsupportedCommand.ToInt();

                if (args[1] == "-MachineStratergy")
                {
                    // Printed on stdout the exact strategy name(s) assigned in the file 
                    // Bending application need this info to active right machine
                    var resultStratergy = ReadMachineStrategies(args[2]);
                    if (resultStratergy != null)
                        Console.WriteLine(resultStratergy);
                }
                else
                {
                    var csvfile = "";
                    // args[1] .. input file (json) 
                    // args[2] .. path to be used while creating intermediate file
                    JsonToCsv(args[1], args[2], ref csvfile);
                    // Printed on stdout the exact file name created
                    // Returns nothing in case of any failure
                    if (File.Exists(csvfile))
                    {
                        Console.WriteLine(csvfile);
                    }
                    else
                        return CmdCode.InvalidOrDamagedData.ToInt();
                }
                break;
        }
        return CmdCode.Success.ToInt();
    }
    #region private 
    private static void PrintVersion()
    {
        var version = typeof(Program).Assembly.GetName().Version;
        Console.WriteLine($"{version?.Build}.{version?.Revision}");
        //Add the list of supported operations
        Console.WriteLine($"{CmdOp.PreImport}=json");
        Console.WriteLine($"{CmdOp.ImportTypes}=job");
    }
    // Create .csv and .dxf based on .json
    private static void JsonToCsv(string jsonfile, string csvpath, ref string csvfile)
    {
        NestRequest? tRequest;
        try
        {
            tRequest = File.ReadAllText(jsonfile).ParseJson<NestRequest>();
        }
        catch
        {
            return;
        }
        if (tRequest?.Sheets == null || tRequest?.SymbolParts == null)
            return;

        var targetCsvFile = Path.Combine(csvpath, $"{tRequest.Id}.csv");
        if (!IsInsideFolder(csvpath, targetCsvFile))
            return;

        var sb = new StringBuilder();

        //Create csv part list
        sb.AppendLine("Partname,Quantity,Customer,Priority,RawMaterial,Rotate");
        var dirPath = Path.GetDirectoryName(jsonfile);

        foreach (var item in tRequest.SymbolParts)
        {
            var partName = Path.GetFileNameWithoutExtension(item.SymbolPath);
            // There may be additional test parts which should not be imported to Radan
            if (partName.StartsWith(SymbolTestPart, StringComparison.OrdinalIgnoreCase))
                continue;
            
            var quantity = item.Quantity;
            var customer = Customer;
            var priority = item.Priority.GetPXPriority();
            var material = tRequest.Sheets.ProjectSheets?.FirstOrDefault()?.Material;
            var rotation = item.NestOrientationPermitted.ToFluxRoation();

            // Copy the dxf symbol to target path
            var dxfPath = Path.Combine(dirPath!, $"{partName}.dxf");
            string targetFile = Path.Combine(csvpath, $"{partName}.dxf");
            if (File.Exists(dxfPath))
                File.Copy(dxfPath, targetFile, true);
            else if (File.Exists(item.SymbolPath) && Path.GetExtension(item.SymbolPath) == ".dxf")
                File.Copy(item.SymbolPath, targetFile, true);

            var csvLine = $"{partName},{quantity},{customer},{priority},{material},{rotation}";

            sb.AppendLine(csvLine);
        }
        csvfile = targetCsvFile;
        File.WriteAllText(csvfile, sb.ToString());
    }

    // Checks that a path resolves to a location within the given folder
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(basePath, fullPath);
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    // Returns the exact strategy name(s) assigned in the file
    private static string? ReadMachineStrategies(string file)
    {
        if(!File.Exists(file))
            return null;
        
        NestRequest? tRequest;
        try
        {
            tRequest = File.ReadAllText(file).ParseJson<NestRequest>();
        }
        catch 
        {
            return null;
        }
        return JsonSerializer.Serialize(tRequest!.Machines);
    }

    #endregion
}
