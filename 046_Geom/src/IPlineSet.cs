/*
 * COM-visible collection of polylines, indexed from zero, that can be loaded from and saved to DXF
 * files.
 */
using System;
using System.Runtime.InteropServices;

namespace Geom
{
    [Guid ("1F808B45-9975-4240-9D34-4DDC9FE6E776")]
    public interface IPlineSet
    {
        void AddPline (IPline pline);

        IPline GetPline(int n);

        int Count {get;}

        void LoadDXF(string file);

        void SaveDXF(string file);
    }
}
