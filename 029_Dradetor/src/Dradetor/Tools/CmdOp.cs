namespace Dradetor.Tools;

public enum CmdOp
{
    /// <summary>
    /// Returns the application version number.
    /// </summary>
    Version,

    /// <summary>
    /// Prints Command-line arguments for the application to the Standard Output
    /// </summary>
    GetArgs,

    /// <summary>
    /// Perform a connection test for application.
    /// </summary>
    Ping,

    /// <summary>
    /// Operation names are parsed case-sensitively from the first argument; only Version, Ping,
    /// GetArgs and AutoTool are handled.
    /// </summary>
    Reset,

    /// <summary>
    /// Prior to Import of each file perform a one time setup for all imports.
    /// </summary>
    PreImport,

    /// <summary>
    /// Returns an ordered list of file types the integrator supports.
    /// </summary>
    ImportTypes,

    /// <summary>
    /// Perform a finish of the import process with applied codes
    /// </summary>
    CodeFinish,

    /// <summary>
    /// Accepts codes.
    /// </summary>
    CodeSend,

    /// <summary>
    /// Deletes any intermediary file the Integrator has created. (Typically on finish)
    /// </summary>
    DeleteOutputs,

    /// <summary>
    /// Perform a auto toolpath operation.
    /// </summary>
    AutoTool
}
