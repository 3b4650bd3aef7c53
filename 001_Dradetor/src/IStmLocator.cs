/*
 * Locates named streams by prefix and priority: it lists names for a spec, opens them by access
 * mode and gives an optional time.
 */
using System;
using System.Collections.Generic;

namespace Dradetor
{
    public interface IStmLocator
    {
        int Priority { get; }
        string Prefix { get; }
                    
        IList<string> Enum(string spec);
        void Dispose();
        System.IO.Stream Open(string name, System.IO.FileAccess access);
        DateTime? GetTime(string name);
    }
}
