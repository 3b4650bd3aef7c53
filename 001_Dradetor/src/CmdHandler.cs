namespace Dradetor;

/// <summary>
/// A handler of the program's commands (PX.IssueCmd); true when it handled the command.
/// </summary>
public delegate bool CmdHandler(ECmd cmd, object[] args);
