/*
 * Defines suction cup types: a standard set loaded from a curl resource, plus custom cups stored
 * as zipped .fxbcup files under DataDir/BCups. All merges both into one list sorted by upper-cased
 * name, which Get searches by name and which Save updates. Each cup lazily builds and caches
 * derived shapes: a collision solid, footprints, offset skirts and a frozen mechanism that uses
 * the collider as its crash mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Defines a suction cup type, as defined in the database (or a demo).
    /// </summary>
    public class BSuctionCup
    {
        private Collider? _collider;

        private Pline? mFootprint;

        private Pline? _footPrintP;

        /// <summary>
        /// This is a standard cup, don't rely on the mech file
        /// </summary>
        public bool Standard { get; private set; }

        private readonly float mHeight;

        private readonly bool mMagnet;

        private readonly string mName;

        private readonly float mOpenHeight;

        private float mPayload;

        private Mechanism? _protoMech;

        private readonly CMesh? mMesh;

        private readonly float mRadius;

        public BSuctionCup(
            string name,
            float radius,
            float height,
            float openheight,
            float payload,
            Pline? footprint = null,
            CMesh? mesh = null,
            bool magnet = false)
        {
            mName = name;
            mRadius = radius;
            mHeight = height;
            mOpenHeight = openheight;
            mPayload = payload;
            mFootprint = footprint;
            mMesh = mesh;
            mMagnet = magnet;
        }

        [Used]
        BSuctionCup() { }

        public Collider Collider
        {
            get
            {
                if (_collider == null)
                {
                    List<Point2> vt = new List<Point2>();
                    int nseg;
                    // With no footprint, the outline is a circle of mRadius split into arc steps;
                    // otherwise the footprint is discretized and its point count sets the segment
                    // count.
                    if (mFootprint == null)
                    {
                        nseg = Geo.GetArcSteps(mRadius, Math.PI * 2, 2, 18, true, 6);
                        vt.AddRange(nseg.Generate(a => Point2.Zero.RadialMove(mRadius, a * Math.PI * 2 / nseg)));
                    }
                    else
                    {
                        vt.AddRange(mFootprint.Discretize(2));
                        nseg = vt.Count;
                    }
                    // Vertex layout: the outer ring at height - 1, a half-scale inner ring at half
                    // height, then one apex at the centre of the outer ring's level.
                    int apexIndex = nseg * 2;
                    var vertices = new Point3f[apexIndex + 1];
                    List<int> idxList = new();
                    for (int ix = 0; ix < nseg; ix ++)
                    {
                        int ixNext = (ix + 1) % nseg;
                        vertices[ix] = new((float)vt[ix].X, (float)vt[ix].Y, mHeight - 1f);
                        vertices[ix + nseg] = new((float)vt[ix].X / 2, (float)vt[ix].Y / 2, mHeight / 2f);
                        // Per segment: two triangles joining the outer and inner rings, and one
                        // fan triangle from the outer edge to the apex.
                        idxList.AddM(ix + 0, ixNext, ix + nseg,
                                  ixNext, ixNext + nseg, ix + nseg,
                                  ix + 0, ixNext, apexIndex);
                    }
                    vertices[apexIndex] = new((float)0, (float)0, mHeight - 1f);
                    _collider = new(vertices, idxList);
                }
                return _collider;
            }
        }

        /// <summary>
        /// Defaults to a circle of Radius when no footprint was given.
        /// </summary>
        public Pline Footprint => mFootprint ?? (mFootprint = Pline.MakeCircle(Point2.Zero, mRadius));

        public Pline FootprintP => _footPrintP ?? (_footPrintP = Footprint.DiscretizeP(1).Freeze());

        public float Height => mHeight;

        public bool Magnet => mMagnet;

        public string Name => mName;

        public float OpenHeight => mOpenHeight;

        public float Payload => mPayload;

        public Mechanism ProtoMech
        {
            get
            {
                if (_protoMech == null)
                {
                    string file = $"wad:cell/cups/{Name}.mesh";
                    _protoMech = new Mechanism
                    {
                        Name = "CUP:" + Name,
                        Color = BCellTech.ClrGripper
                    };
                    if (mMesh != null)
                    {
                        _protoMech.Meshes = new CMesh[] { mMesh };
                    } else
                    {
                        // Mesh files are shifted so their top sits at Height; a mesh topping at 40
                        // with Height 50 moves up by 10.
                        Bound3 bnd = new(FX.LoadMeshes(file, true).Select(a => a.Bound));
                        Vector3 mov = Geo.V3(0, 0, mHeight - bnd.ZMax);
                        _protoMech.Geometry = new FileGeometry($"wad:cell/cups/{Name}.mesh", mov);
                    }
                    _protoMech.CrashMeshes = new CMesh[] { Collider.ToMesh().ToCMesh() };
                    _protoMech.IsFrozen = true;
                }
                return _protoMech;
            }
        }

        public float Radius => mRadius;

        private Dictionary<int, Pline>? _skirtP;

        /// <summary>
        /// Get the footprint with the required offset, in plane P.
        /// </summary>
        public Pline GetSkirtP(int offset)
        {
            (_skirtP ??= new()).TryGetValue(offset, out var clone);
            if (clone == null)
            {
                clone = FootprintP.QuickOffset(offset);
                _skirtP.Add(offset, clone);
            }
            return clone.Clone();
        }

        /// <summary>
        /// Writes the cup as a "Data" entry in a zip, then replaces any same-named cup in All,
        /// case-insensitively, and keeps the list sorted.
        /// </summary>
        public void Save()
        {
            string file = FX.DataDir + @"/BCups/" + Name + ".fxbcup";
            var dir = Path.GetDirectoryName(file);
            Directory.CreateDirectory(dir);
            using (FileStream fs = new(file, FileMode.Create))
                using (ZipArchive archive = new(fs, ZipArchiveMode.Create, false))
                    archive.AddObject("Data", this);
            var list = All.ToList();
            list.RemoveIf(a => a.Name.EqualsIC(Name));
            list.Add(this);
            sAll = list.OrderBy(a => a.Name.ToUpper()).ToArray();
        }

        private static BSuctionCup[] sAll;

        private static bool sCustomLoaded = false;

        public static BSuctionCup[] All
        {
            get
            {
                // Custom cups load once; a file that fails to load is skipped.
                if (!sCustomLoaded)
                {
                    sCustomLoaded = true;
                    string cupRoot = FX.DataDir + @"/BCups";
                    List<BSuctionCup> customAll = new();
                    if (Directory.Exists(cupRoot))
                    {
                        var files = Directory.GetFiles(cupRoot, "*.fxbcup", SearchOption.TopDirectoryOnly);
                        foreach (var f in files)
                            try
                            {
                                var cup = LoadFXBCup(f);
                                customAll.AddNonNull(cup);
                            }
                            catch { }
                    }
                    sAll = Preload.Concat(customAll).OrderBy(a => a.Name.ToUpper()).ToArray();
                }
                return sAll;
            }
        }

        private static IEnumerable<BSuctionCup> Preload
        {
            get
            {
                // Preload returns whatever sAll holds, so once All has run it includes custom cups
                // as well.
                if (sAll == null)
                {
                    using (Stream stm = BA.OpenRead(@"wad:cell/cups/cups.curl"))
                        sAll = (BSuctionCup[])AuCurl.Load(stm)!;
                    sAll.ForEach(a => a.Standard = true);
                }
                return sAll;
            }
        }

        public static BSuctionCup? Get(string name)
        {
            if (name.IsBlank()) return null;
            // Case-insensitive; when nothing matches, retries once with spaces and underscores
            // removed, so "Cup 40_A" becomes "Cup40A".
            var item = Preload.FirstOrDefault(a => a.Name.EqualsIC(name)) ??
                All.FirstOrDefault(a => a.Name.EqualsIC(name));
            if (item == null)
            {
                string name2 = name.Replace(" ", "").Replace("_", "");
                if (name2 != name)
                    item = Get(name2);
            }
            return item;
        }

        private static BSuctionCup? LoadFXBCup(string file)
        {
            try
            {
                using Stream stream = BA.OpenRead(file);
                using ZipArchive archive = new(stream, ZipArchiveMode.Read, false);
                // Any read or cast failure returns null.
                return (BSuctionCup)archive.GetObject("Data")!;
            } catch { return null; }
        }

        /// <summary>
        /// Pre V2025.0.3xxx db records updated to suit.
        /// </summary>
        [PostLoad]
        void Postload()
        {
            if (AuType.ObjVersion < 4)
                mPayload *= 50; // Array payload used to be per vacuum per cup!.
        }

        /// <summary>
        /// Unknown or blank names fall back to the first cup in name order.
        /// </summary>
        public static BSuctionCup SafeGet(string? name) =>
            Get(name) ?? All[0];
    }
}
