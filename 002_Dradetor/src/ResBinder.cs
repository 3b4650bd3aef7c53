/*
 * A static constructor adds an AssemblyResolve handler that serves some assemblies from this
 * assembly's manifest resources. Bind must be called before such a resolve happens, because
 * resource names are built from the bound type's namespace. Until then the failed lookup is caught
 * and returns null. Only names starting "aegis.api," or "locking.api," are served;
 * satellite-resource requests and every other name return null, leaving resolution to the runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Reflection;

#pragma warning disable 436

namespace Dradetor
{
    internal static class ResBinder
    {
        static Type sRefType;
        public static void Bind(Type type)
        {
            sRefType = type;
        }
        static ResBinder()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (x, y) =>
            {
                if (y.Name.Contains(".resources,"))
                    return null;

                // The key comes from the name's last 16 characters, reversed and parsed as a hex
                // ulong; a name that does not parse throws and the handler returns null. Each name
                // character is XORed with the key's bytes in turn. When arr is non-empty, each
                // result is also XORed with arr cycling and arr is appended, so the length is name
                // plus arr.
                Func<string, byte[], byte[]> func = (str, arr) =>
                {
                    byte[] key = BitConverter.GetBytes(ulong.Parse(new string(str.Reverse().Take(16).ToArray()),
                        System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

                    var list = new List<byte>();
                    for (int i = 0; i < str.Length; ++i)
                    {
                        byte b = (byte)str[i];
                        b = (byte)(b ^ key[i % key.Length]);
                        list.Add(b);
                    }

                    if (arr != null && arr.Length > 0)
                    {
                        for (int i = 0; i < list.Count; ++i)
                            list[i] = (byte)(list[i] ^ arr[i % arr.Length]);

                        list.AddRange(arr);
                    }
                    return list.ToArray();
                };

                try
                {
                    var ns = sRefType.Namespace + ".Res.";
                    var me = Assembly.GetExecutingAssembly();
                    var name = y.Name.ToLower();

                    // hardcoded for shipping
                    string iname = null;
                    if (name.StartsWith("aegis.api,") || name.StartsWith("locking.api,"))
                        iname = "H";

                    if (iname == "H")
                    {
                        byte[] H;
                        using (var str = me.GetManifestResourceStream(ns + "H"))
                        {
                            using (var mem = new MemoryStream())
                            {
                                str.CopyTo(mem);
                                H = mem.ToArray();
                            }
                        }

                        // decode with given argument
                        var ukey = func(y.Name, H);
                        // The resource name is the first two uppercase letters of the full
                        // assembly name, or the first two characters uppercased when there are
                        // fewer than two.
                        var u = y.Name.Where(ch => char.IsUpper(ch)).Take(2).ToArray();
                        if (u.Length < 2)
                            u = y.Name.Take(2).Select(ch => char.ToUpper(ch)).ToArray();
                        var path = new string(u);

                        var name2 = new byte[ukey.Length];
                        using (var str = me.GetManifestResourceStream(ns + path))
                        {
                            if (str == null)
                                return null;

                            MemoryStream dll = new MemoryStream();
                            // Skips 8 bytes, then reads chunks the size of ukey. Each byte is
                            // XORed with the key byte at the same offset, restarting at 0 in every
                            // chunk, and the result is loaded from memory.
                            str.Read(name2, 0, 8);
                            while (true)
                            {
                                int cb = str.Read(name2, 0, name2.Length);
                                if (cb == 0)
                                    break;
                                for (int i = 0; i < cb; i++)
                                    name2[i] ^= ukey[i];
                                dll.Write(name2, 0, cb);
                            }

                            return Assembly.Load(dll.ToArray());
                        }
                    }
                    else if (iname != null)
                    {
                        using (var str = me.GetManifestResourceStream(ns + iname))
                        {
                            // decompress
                            var len = new BinaryReader(str).ReadInt32();
                            var bytes = new byte[len];
                            new System.IO.Compression.DeflateStream(str, System.IO.Compression.CompressionMode.Decompress).FullRead(bytes);
                            return Assembly.Load(bytes);
                        }
                    }

                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            };
        }
    }
}
