/*
 * Resolves assembly load requests, shaped as an AssemblyResolve handler, from three sources in
 * turn. LibResolve maps known Flux and Dradetor names to short codes and loads each from a
 * deflate-compressed resource embedded in the executing assembly. Other names go to
 * HoopsLibResolve, which loads the hoops library on developer machines or probes the local
 * directory. Loaded assemblies are cached in sAssy, keyed by code for embedded ones and by
 * lowercase full name for files, so each loads once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;

namespace Dradetor
{
   /// <summary>Resolvers</summary>
   static internal class Resolvers
   {
      static Assembly sHoops;

      static internal Assembly LibResolve (object sender, ResolveEventArgs args)
      {
         var       nm = args.Name.ToLower();
         var       rname = default(string);

         // Satellite resource assembly requests are declined at once with null.
         if (nm.Contains(".resources,"))
         {
            return null;
         }

         // Each prefix includes the comma after the simple name, so "flux.api," does not match a
         // longer name such as flux.apix; for example "Flux.Core, Version=..." lowers to
         // "flux.core," and selects code C.
         if (nm.StartsWith("flux.api,"))
         {
            rname = "P";
         }

         if (nm.StartsWith("flux.core,"))
         {
            rname = "C";
         }

         if (nm.StartsWith("flux.base,"))
         {
            rname = "B";
         }

         if (nm.StartsWith("flux.ui,"))
         {
            rname = "U";
         }

         if (nm.StartsWith("dradetor.base,"))
         {
            rname = "PB";
         }

         if (nm.StartsWith("dradetor.core,"))
         {
            rname = "PC";
         }

         if (nm.StartsWith("dradetor.ui,"))
         {
            rname = "PU";
         }

         if (rname.NotBlank())
         {
            if (sAssy.ContainsKey(rname))
            {
               return sAssy[rname];
            }

            // The resource name is NameSpace plus .Res. plus the code, so NameSpace must be set
            // before the first lookup; a 32-bit integer is read off the stream ahead of the
            // compressed bytes.
            using (var fin = Assembly.GetExecutingAssembly().GetManifestResourceStream(NameSpace + ".Res." + rname))
            {
               var       bin  = new BinaryReader(fin);
               var       size = bin.ReadInt32();

               var       ds   = new DeflateStream(fin, CompressionMode.Decompress);

               using (var ms = new MemoryStream())
               {
                  ds.CopyTo(ms, size);

                  var dll = Assembly.Load(ms.ToArray());

                  sAssy[rname] = dll;

                  return dll;
               }
            }
         }

         return HoopsLibResolve(sender,args); 
      }

      static internal string NameSpace = "";

      static Dictionary<string, Assembly>   sAssy=new Dictionary<string, Assembly>();

      static Assembly HoopsLibResolve (object sender, ResolveEventArgs args)
      {
            var nm = args.Name.ToLower();

            if (nm.StartsWith("flux.hula64,") && BA.DeveloperMC)
            {
                if (sHoops != null)
                    return sHoops;

                sHoops = Assembly.LoadFrom(BA.GetLocalFile(@"hoops\Flux.hula64.dll"));
                return sHoops;
            }

         if (sAssy.ContainsKey(nm))
         {
            return sAssy[nm];
         }

         var bits = nm.Split(',');

         var wd   = BA.GetLocalFile("");

         // Probing order is the directory's .dll, then lib\ .dll, then the directory's .exe; a
         // file that exists but fails to load moves on to the next candidate.
         for (int i=0; i<3; i++)
         {
            var s = "";
            switch (i)
            {
               case 0:     s = Path.Combine(wd, bits[0] + ".dll");       break;
               case 1:     s = Path.Combine(wd, "lib", bits[0] + ".dll"); break;
               case 2:     s = Path.Combine(wd, bits[0] + ".exe");       break;
            }

            if (File.Exists(s))
            {
               try
               {
                  var rt = Assembly.LoadFile(s);
                  
                  sAssy[nm] = rt;

                  return rt;
               }

               catch
               {
                  continue;
               }
            }
         }

         return null;
      }
   }
}
