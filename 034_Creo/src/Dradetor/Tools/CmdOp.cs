namespace Dradetor.Tools;

/// <summary>
/// Defines the command-line operations acceptible by all Dradetor tools
/// </summary>
public enum CmdOp
{
    /// <summary>
    /// Outputs the current host application + API version
    /// </summary>
    Version = 0,

    /// <summary>
    /// Extracts any command-line args supported by the tool
    /// </summary>
    GetArgs,

    /// <summary>
    /// Verifies the connection to the host application and outputs the current session
    /// GUID. This command takes two optional arguments, which must both be valid
    /// PathnameInfo guids. The arguments are the source object (where the command will
    /// be sent from in the presen and the target object (where the command will be sent
    /// to). If either of these arguments are specified in the ping command, the process
    /// is performed as if that object i being pinged.
    /// </summary>
    Ping,

    /// <summary>
    /// Resets the active connection to the host application
    /// </summary>
    Reset,

    /// <summary>
    /// Applies a post-processor(s) to selected MPG@ file(s) with a .ncp command file
    /// </summary>
    PreImport,

    /// <summary>
    /// Gets a list of the currently supported import file type(s) supported
    /// </summary>
    ImportTypes,

    /// <summary>
    /// Add ending code to a mold project
    /// </summary>
    CodeFinish,

    /// <summary>
    /// Sends client-side code to MetaCAM via the ShowCode argument
    /// </summary>
    CodeSend,

    /// <summary>
    /// Cleans the current project directive by deleting the output folder(s) so that
    /// selected files can be re-uploaded in their latest form
    /// </summary>
    DeleteOutputs,

    /// <summary>
    /// Applies automatic tool replacement to selected output files (if supported)
    /// by the host application
    /// </summary>
    AutoTool,
}
