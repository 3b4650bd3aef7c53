/*
 * Base for a Creo command application whose subclasses implement ping, instance extraction and
 * connection reset, reporting CmdCode results. Settings come from environment variables read once
 * at type initialization; PrintVersion lists the version and import types, and OutL prints only
 * when debugging.
 */
namespace Creo.Cmd;
using System;
using Dradetor.Tools;

internal abstract class CreoApp
{
    public abstract CmdCode Ping();
    public abstract CmdCode ExtractInstances(string src, string dest);

    /// <summary>
    /// Resets the current Creo connection.
    /// </summary>
    public abstract void ResetConnection();

    protected static readonly string? SessionID = Environment.GetEnvironmentVariable("SessionID");
    /// <summary>
    /// Only the exact value "1" turns debug output on.
    /// </summary>
    protected static readonly bool Debug = Environment.GetEnvironmentVariable("Debug") == "1";
    protected static readonly string CreoCmdVersion = "10";

    /// <summary>
    /// Prints program version and functionality
    /// </summary>
    public void PrintVersion()
    {
        Console.WriteLine(CreoCmdVersion ?? "");
        Console.WriteLine($"{CmdOp.PreImport}=asm,prt");
        Console.WriteLine($"{CmdOp.ImportTypes}=job:asm;part:prt");
    }
    protected static void OutL(string fmt = "", params object[] args)
    {
        if (Debug)
            Console.WriteLine(fmt, args);
    }
}
