/*
 * Abstracts a prioritized, prefixed source of named streams and file and folder listings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Flux
{
    public interface IStmLocator
    {
        int Priority { get; }
        string Prefix { get; }
        IEnumerable<string> EnumFiles(string spec);
        IList<string> EnumFolders(string spec);
        /// <summary>
        /// A plain method, not IDisposable, so a using statement cannot wrap it.
        /// </summary>
        void Dispose();
        Stream Open(string name, FileAccess access);
        DateTime? GetTime(string name);

    } // IStmLocator
}
