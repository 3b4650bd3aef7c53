/*
 * Holds the command vocabulary shared by the tools. CmdOp lists the names accepted as the first
 * argument, and CmdCode lists the exit codes with fixed numbers. CmdException carries a code. The
 * extensions test codes, convert them to int, and parse "-key=value" arguments into a dictionary
 * with typed lookup.
 */
namespace Dradetor.Tools;

/// <summary> Operations supported by execution</summary>
/// <remarks>Cmd.exe will receve this value as 1st argument</remarks>
public enum CmdOp
{
    /// <summary>
    /// Members take their numbers from their order: Version is 0, Ping is 2 and PreImport is 4.
    /// Numeric arguments parse to these numbers, so reordering the members changes what those
    /// arguments mean.
    /// </summary>
    Version,
    GetArgs,
    Ping, Reset,
    PreImport,
    ImportTypes,
    /// <summary> Kill app process if MachineOp operation was supplied earlier</summary>
    /// <remarks>MACHINE required</remarks>
    CodeFinish,
    /// <summary> Send code file to sheet metal machine</summary>
    /// <remarks>MACHINE required</remarks>
    CodeSend,
    /// <summary> Delete auto-detected log, result, output folders</summary>
    /// <remarks>App type required. App type 'NONE' is Not Allowed.</remarks>
    DeleteOutputs,
    /// <summary> Automatically choose tooling (for Punch press application only)</summary>
    AutoTool
}

/// <summary>Return values from the execution</summary>
/// <remarks>CMD, POWERSHELL need right value of $LASTEXITCODE</remarks>
public enum CmdCode
{
    /// <summary>
    /// "_" is -1, and the members after Success count up from 0. Inserting a member shifts every
    /// exit code the trailing comments record.
    /// </summary>
    _ = -1,
    Success = 0,
    /// <summary> File provided does not exist</summary>
    FileDoesNotExist,//1
    /// <summary> Application does not support such file extensions</summary>
    UnsupportedFileType,//2
    /// <summary> Cmd is incomplete or unsupported</summary>
    /// <remarks>ADD context to get arguments required</remarks>
    UnsupportedCommand,//3
    /// <summary> Unknown Errors</summary>
    /// <remarks>ADD context to get further details</remarks>
    FailedWithUnknownError,//4
    /// <summary> Application has been already closed</summary>
    /// <remarks>ADD context to get last point of exit</remarks>
    ApplicationExited,//5
    /// <summary>
    /// Exit code 6, which Main returns when no CSV file was produced.
    /// </summary>
    InvalidOrDamagedData,//6
    /// <summary> File does not exist.</summary>
    /// <remarks>Usually needs file as input, but ir doesn't exist</remarks>
    InvalidOrMissingCommandFile,//7
    /// <summary> Application not-installed</summary>
    ApplicationNotInstalled,//8
    /// <summary> Application launched, but requires License</summary>
    NoAPILicense,//9
    /// <summary> Application has API, but outdated</summary>
    UnsupportedAPIVersion,//10
    /// <summary> Error due to lack of privileges</summary>
    /// <remarks>ADD context to get further details</remarks>
    ApplicationInstalledButConnectionFailed,//11
    /// <summary> Unknown Errors while interacting</summary>
    /// <remarks>ADD context to get further details</remarks>
    DriverConnectionFailure,//12
    /// <summary> API connection works, but session expires after a period. Usually needs re-launch.</summary>
    SessionExpired,//13
    /// <summary> Application limits interacting with MetaCAM connection establishings</summary>
    MetaCAMConnectionFailed,//14
}

internal class CmdException : Exception
{
    /// <summary>
    /// Sets only the code; the exception message stays the base default.
    /// </summary>
    public CmdException(CmdCode code)
    {
        Code = code;
    }

    public CmdException(CmdCode code, string message) : base(message)
    {
        Code = code;
    }

    public CmdCode Code { get; private set; }
}

internal static class CmdExtensions
{
    public static bool OK(this CmdCode code) => code == CmdCode.Success;

    public static bool AppNotAvailable(this CmdCode cmd)
    {
        // Covers codes 8 to 12 inclusive, from ApplicationNotInstalled to DriverConnectionFailure.
        // SessionExpired and the codes below 8 are outside this range.
        return cmd >= CmdCode.ApplicationNotInstalled && cmd <= CmdCode.DriverConnectionFailure;
    }

    public static int ToInt(this CmdCode code) => (int)code;

    /// <summary>
    /// Walks from the end, so RemoveAt never shifts an index still to be visited. The list is
    /// changed in place: only "-key=value" items are removed, and other arguments stay. All leading
    /// dashes are trimmed and text after a second '=' is dropped, so "--a=b=c" gives a:"b". With
    /// duplicate keys the earliest one wins, because it is written last.
    /// </summary>
    public static Dictionary<string, string> ParseArgs(this List<string> args)
    {
        var dict = new Dictionary<string, string>();

        for (int i = args.Count - 1; i >= 0; i--)
        {
            var param = args[i];
            if (param[0] == '-')
            {
                param = param.TrimStart('-');
                var strs = param.Split("=");
                if (strs.Length >= 2)
                {
                    args.RemoveAt(i);
                    dict[strs[0].Trim()] = strs[1].Trim();
                }
            }
        }
        return dict;
    }

    public static bool TryGet<T>(this Dictionary<string, string> dict, string key, out T val, T defVal)
    {
        // val keeps defVal when dict is null or the key is missing. Convert.ChangeType turns "5"
        // into 5 for int and throws on text it cannot convert.
        val = defVal;
        if (dict?.TryGetValue(key, out var strVal) == true)
        {
            val = (T)Convert.ChangeType(strVal, typeof(T));
            return true;
        }

        return false;
    }

    // A File's extension may not start with '.' in some cases
    public static string? CleanExtension(this string? ext)
    {
        // A null extension returns "" rather than null. " dxf " becomes ".dxf", and ".csv" is
        // returned unchanged.
        if (ext == null)
            return "";

        ext = ext.Trim();

        if (ext.Length == 0)
            return ext;

        if (ext[0] != '.')
            return $".{ext}";

        return ext;
    }
}
