/*
 * Resolves assembly loads that the runtime cannot satisfy by itself. LibResolve maps a fixed set
 * of name prefixes to short keys and inflates the matching embedded resource, while every other
 * name goes to HoopsLibResolve, which looks for files in the application folder. Both paths share
 * the sAssy cache, so an assembly is loaded at most once per key. NameSpace must be set before the
 * handler is registered, because resource names are built from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;

    internal static class Resolvers
    {
        /// <summary>
        /// Prefix of the embedded resource names: "Dradetor.Server" with key "PC" gives
        /// "Dradetor.Server.Res.PC".
        /// </summary>
        internal static string NameSpace = "";

        internal static Assembly LibResolve(object sender, ResolveEventArgs args)
        {
            var name = args.Name.ToLower();
            string rname = null;

            // Satellite resource requests get null, which leaves the name unresolved, so they skip
            // both the embedded lookup and the file search.
            if (name.Contains(".resources,")) return null;

            if (name.StartsWith("flux.api,")) rname = "P";
            if (name.StartsWith("flux.core,")) rname = "C";
            if (name.StartsWith("flux.base,")) rname = "B";
            if (name.StartsWith("flux.ui,")) rname = "U";
            if (name.StartsWith("dradetor.base,")) rname = "PB";
            if (name.StartsWith("dradetor.core,")) rname = "PC";
            if (name.StartsWith("dradetor.ui,")) rname = "PU";

            if (rname != null)
            {
                // A key that is already cached returns the same Assembly without reading the
                // resource again.
                if (sAssy.ContainsKey(rname)) return sAssy[rname];
                using (var str = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{NameSpace}.Res.{rname}"))
                {
                    // The resource starts with a 4-byte integer that is read here, so the deflate
                    // stream begins after it; the value is then passed to CopyTo as its buffer
                    // size.
                    int len = new BinaryReader(str).ReadInt32();
                    var def = new DeflateStream(str, CompressionMode.Decompress);

                    using (var ms = new MemoryStream())
                    {
                        def.CopyTo(ms, len);
                        var ass = Assembly.Load(ms.ToArray());
                        sAssy[rname] = ass;
                        return ass;
                    }
                }
            }

            return HoopsLibResolve(sender, args);
        }

        static Assembly sHoops;

        private static Assembly HoopsLibResolve(object sender, ResolveEventArgs args)
        {
            var name = args.Name.ToLower();
            // In DeveloperMC mode this one assembly comes from the hoops subfolder and is loaded
            // only the first time.
            if (name.StartsWith("flux.hula64,") && BA.DeveloperMC)
            {
                if (sHoops != null) return sHoops;
                sHoops = Assembly.LoadFrom(BA.GetLocalFile(@"hoops\Flux.hula64.dll"));
                return sHoops;
            }

            // The cache key here is the full lowercased name, which contains commas, so it cannot
            // collide with the short keys used above.
            if (sAssy.ContainsKey(name)) return sAssy[name];
            var parts = name.Split(',');

            var folder = BA.GetLocalFile("");

            for (int i = 0; i < 3; i++)
            {
                string p = "";
                switch (i)
                {
                    case 0: p = System.IO.Path.Combine(folder, parts[0] + ".dll"); break;
                    case 1: p = System.IO.Path.Combine(folder, "lib", parts[0] + ".dll"); break;
                    case 2: p = System.IO.Path.Combine(folder, parts[0] + ".exe"); break;
                }

                if (System.IO.File.Exists(p))
                {
                    try
                    {
                        // If a file exists but fails to load, the empty catch moves on to the next
                        // candidate.
                        var ass = Assembly.LoadFile(p);
                        sAssy[name] = ass;
                        return ass;
                    }
                    catch
                    {
                    }
                }
            }

            // A null result means no candidate existed or loaded, so the runtime reports the load
            // failure.
            return null;
        }



        static Dictionary<string, Assembly> sAssy = new Dictionary<string, Assembly>();
     }
}
