using Flux.API;

namespace CodeSender.Cmd.CF
{
    /// <summary>
    /// One program of the job as the package is built from it: its Dradetor layout ID, its NC file, name, job number,
    /// copies, shelf and sheet (label and size).
    /// </summary>
    internal record ProgramInfo(
        int ID
        , string NCFile
        , string Name
        , string JobNumber
        , int Copies
        , string Shelf
        , (string, Size2) ShtProps);
}
