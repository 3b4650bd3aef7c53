/*
 * Checks for and exports a tool's archived file through BToolBTDReader.ExecTool, keyed by
 * FX.DataDir and the tool's Guid. The helper's exit code decides success, and on EXPORT its output
 * is the archived file path.
 */
using System.IO;

namespace Flux;

public class BToolBTDWriter
{
    // Main Methods

    public static bool HasFileInArchive(BTool tool)
    {
        var (n, _) = BToolBTDReader.ExecTool( $"EXISTS \"{FX.DataDir}\" {tool.Guid}");

        return n == BToolBTDReader.SUCCESS;
    }

    public static string GetFileName(BTool tool)
    {
        var (n, result) = BToolBTDReader.ExecTool( $"EXPORT \"{FX.DataDir}\" {tool.Guid}");

        if( n != BToolBTDReader.SUCCESS)
        {
            // An empty string signals failure, and the helper's error text is discarded.
            return "";
        }
        
        return Path.GetFileName( result);
    }

    public static void Export(BTool tool, string file)
    {
        var (n, result) = BToolBTDReader.ExecTool( $"EXPORT \"{FX.DataDir}\" {tool.Guid}");

        // Success
        if( n == BToolBTDReader.SUCCESS)
        {
            // The helper's output is used as the source path, and an existing destination file is
            // overwritten.
            File.Copy( result, file, true);
        }
        else
        {
            FX.Out( EOut.Error, result);
        }
    }
}
