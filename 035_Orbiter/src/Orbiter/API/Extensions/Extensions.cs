/*
 * Reads a text resource embedded in the executing assembly under its Mock namespace and returns
 * the resource's lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Orbiter.API.Extensions;

public static class Extensions
{
    public static List<string> LoadStrings(this string file)
    {
        var assemblyName = Assembly.GetExecutingAssembly().GetName();
        
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"{assemblyName.Name}.Mock.{file}");
        
        // A missing resource yields an empty list, not an exception.
        if (stream is null) return [];
        
        using var reader = new StreamReader(stream);
        
        // Trimming each line's end strips the trailing '\r' left by CRLF files.
        return reader.ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.TrimEnd())
            .ToList();
    }
}
