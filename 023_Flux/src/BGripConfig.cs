/*
 * Named gripper configuration stored as a zip archive holding one "Data" object. All caches every
 * config loaded from the config files. The cache is dropped when the directory timestamp changes,
 * on Flush, or after a Save. Make returns a cup gripper's default config, or a new empty config
 * for other grippers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;

namespace Flux
{
    public class BGripConfig
    {
        /// <summary>
        /// Directory timestamp passed to UpdateDirTS to detect changes between calls to All.
        /// </summary>
        private static DateTime sTimestamp;
        private static BGripConfig[] sAll;

        public static BGripConfig Make(BGripper gripper)
        {
            switch(gripper)
            {
                case BCupGrip gc:
                    return gc.DefaultConfig;

                default:
                    return new BGripConfig();
            }
        }

        public string Name { get; set; }

        public static string Dir => FX.DataDir + "/BGrippers/Configs";

        /// <summary>
        /// Case-insensitive name match; null when no config has the name.
        /// </summary>
        public static BGripConfig Get(string name) => All.FirstOrDefault(a => a.Name.EqualsIC(name));

        public string GripperName { get; set; }
        public double[] GripperArgs { get; private set; }

        public static BGripConfig[] All
        {
            get
            {
                // A changed directory drops the cache so it is reloaded below.
                if (BA.UpdateDirTS(Dir, ref sTimestamp))
                    sAll = null;

                if (sAll == null)
                {
                    var list = new List<BGripConfig>();

                    foreach(var file in BA.EnumFiles("bgrip:Configs", ".fxbgripcfg"))
                    {
                        try
                        {
                            // Files that throw are logged and skipped, and a Load that returns
                            // null is not added to the list.
                            var cfg = Load(file);
                            if (cfg != null) list.Add(cfg);
                        }
                        catch(Exception x)
                        {
                            FX.Out(EOut.Warning, 721, file, x);
                        }
                    }

                    sAll = list.ToArray();
                }

                return sAll;
            }
        }
        public static void Flush() => sAll = null;

        private static BGripConfig Load(string file)
        {
            try
            {
                using (var stream = BA.OpenRead(file))
                using (var arch = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    var cfg = (BGripConfig)arch.GetObject("Data");
                    // For cup configs, the gripper object is resolved from the stored gripper
                    // name.
                    if (cfg is BCupGripConfig ccfg) ccfg.Gripper = BCupGrip.Get(cfg.GripperName);

                    return cfg;
                }
            }
            catch
            {
                // Any failure while opening or reading reports error 1196 and returns null, so All
                // skips that file.
                FX.Out(EOut.Error, 1196);
                return null;
            }
        }
        public void Save(string name, string gripname, double[] gripargs)
        {
            // The fields are set before writing, so they keep the new values even if writing
            // fails.
            Name = name;
            GripperName = gripname;
            GripperArgs = gripargs;

            // The file name comes from Name, and FileMode.Create overwrites an existing file of
            // that name.
            var file = Dir + "/" + Name + ".fxbgripcfg";
            try
            {
                if (!System.IO.Directory.Exists(Dir))
                    System.IO.Directory.CreateDirectory(Dir);

                using (var stream = new System.IO.FileStream(file, System.IO.FileMode.Create))
                using (var arch = new ZipArchive(stream, ZipArchiveMode.Create, false))
                {
                    arch.AddObject("Data", this);
                    // Dropping the cache makes the next All reload, including the file just
                    // written.
                    Flush();
                }
            }
            catch
            {
                // Write failures are reported as error 7520 and not rethrown.
                FX.Out(EOut.Error, 7520);
            }
        }
    }
}
