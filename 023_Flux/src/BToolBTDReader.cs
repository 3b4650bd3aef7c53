/*
 * Runs an external helper executable with IMPORT or SAVE commands and turns its exit code and
 * standard output into results. Every command passes FX.DataDir as its first quoted argument.
 * ExecTool returns the exit code together with everything the process wrote to standard output.
 * Import parses that text into a tool, a vector and sensor lists by deserializing each field
 * through AuCurl.Load, while SaveToArchive only reports success and the output text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Flux;

public class BToolBTDReader
{
    /// <summary>
    /// Exit code the helper returns on success; ExecTool also reports FAILURE when the process
    /// cannot be started at all.
    /// </summary>
    internal const int SUCCESS = 0;

    internal const int FAILURE = 1;

    /// <summary>
    /// On failure the tuple has a null tool and null lists, and the helper output serves as error
    /// text. On success the output is split on '~' into non-blank records, and each record is split
    /// on '#'. Field 0 builds the vector and field 1 is deserialized as the BTool. Later fields are
    /// kept when they deserialize to BSensorDisk or BSensorPair and dropped otherwise. Disks and
    /// pairs build up over all records, while the tool and vector come from the last record; with
    /// no records the tool is null.
    /// </summary>
    public static ( BTool? bTool, Vector2 vector, List<BSensorDisk> disks, List< BSensorPair > pairs, string? data) Import(string file)
    {
        // Cmd
        var (n, result) = ExecTool( $"IMPORT \"{FX.DataDir}\" \"{file}\"");

        // Error
        if( n != SUCCESS)
        {
            return ( null , new Vector2(), null, null, result);
        }
            
        // No Error

        BTool? returning = null;
        var returningVec = new Vector2();
        var disks = new List< BSensorDisk >();
        var pairs = new List< BSensorPair >();

        // Split
        var splitted = result.Split('~').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            
        foreach( var element in splitted)
        {
            // Convert
            var strings = element.Split("#");
                
            // Base Found
            returningVec = new Vector2( strings[0]);
            // A direct cast, so a field that deserializes to anything other than BTool throws
            // InvalidCastException here.
            returning = (BTool) LoadFromStream(strings[1]);
                

            for( var j = 2; j < strings.Length; j++)
            {
                // Convert
                var n2 = LoadFromStream(strings[ j]);

                // Disc
                if( n2 is BSensorDisk b)
                {
                    disks.Add( b);
                }
                else if( n2 is BSensorPair c)
                {
                    pairs.Add( c);
                }
            }
        }

        return ( returning, returningVec, disks, pairs, result);
    }
        
    public static bool SaveToArchive(BTool tool, string file, out string error)
    {
        // The tool is identified by its Guid; the error out-parameter receives the output text
        // whether or not the save succeeded.
        var (n, result) = ExecTool( $"SAVE \"{FX.DataDir}\" {tool.Guid} \"{file}\"");

        error = result;

        return n == SUCCESS;
    }

    // Working

    internal static (int exitCode, string stdOut) ExecTool(string cmd)
    {
        // Starting Info 
        var startInfo = new ProcessStartInfo
        {
            FileName               = BA.GetLocalFile("Flux.Btd.exe"),
            Arguments              = cmd,
            UseShellExecute        = false,
            RedirectStandardOutput = true
        };

        // Try
        try
        {
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // redirected pipe cannot block while the parent waits for it to exit.
            var procces = Process.Start( startInfo)!;

            var s = procces.StandardOutput.ReadToEnd();

            procces.WaitForExit();

            var exitCode = procces.ExitCode;

            return ( exitCode,  s);
        }
        // Catch
        catch( Win32Exception ex)
        {
            // Process.Start throws Win32Exception when the executable cannot be launched; its
            // message becomes the output text and FAILURE the exit code. Other exceptions
            // propagate.
            return ( FAILURE, ex.Message);
        }
    }

    private static object? LoadFromStream(string s)
    {
        // Convert
        using var stream = new MemoryStream( Encoding.UTF8.GetBytes( s));
            
        return AuCurl.Load(stream);
    }
}
