/*
 * Converts a bend-machine description read from bmachine.ini into a BendMachine settings object
 * and a Mechanism tree of moving parts, and writes both as curl files with converted geometry
 * under an output folder. ImportTo checks the version and ID, clears the output folder and calls
 * BuildMachine, which fills the machine from MacData keys and then runs a fixed series of Load
 * methods. Each Load method selects an INI section with the Ini indexer and reads later keys
 * through unqualified Get helpers, so whichever section was picked last decides where a bare key
 * comes from. LoadGeometry turns a section's Model into a Mechanism by copying or converting files
 * into the Model folder. Later loaders find earlier parts by name, such as DieBed, Beam and the
 * gauge hooks, so call order matters. CleanupMechanism then merges identical mesh files and
 * collapses redundant geometry pairs.
 */
using System;
using static System.Math;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class ImportBendMC
    {
        /// <summary>
        /// Control types for the NC output. LoadNCCode takes the Type key as either a member name
        /// or its number, and the member name becomes the file name of the post script.
        /// </summary>
        private enum ENCType
        {
            None,
            /// <summary>
            /// Members up to External take implicit numbers 1 to 24 in declaration order. A numeric
            /// Type value picks members by that number, so inserting or reordering here changes
            /// which control an existing INI selects.
            /// </summary>
            Toyokoki,
            Komatsu,
            Accurpress,
            ValdanoBNC,
            ValdanoSyrerel,
            Aizawa,
            AmadaNT,
            Cincinnati,
            ESA,
            RASlim,
            RA,
            Muratec,
            Cybelec,
            ModevaRA,
            Safan,
            SyrerelDLD,
            Telnevel,
            SafanPBP,
            ValdanoDLD,
            ValdanoDLC,
            Cell5k,
            Gecco,
            Euromac,
            External,
            /// <summary>
            /// These four members have fixed numbers 96 to 99, outside the implicit range, so a
            /// numeric Type of 96 to 99 selects them regardless of the list above.
            /// </summary>
            ValdanoB23 = 96,
            RALLERIX = 97,
            Beldavex = 98,
            ValdanoStdDLD = 99,
        }

        // BM Section

        public static readonly Color32  ClrTable = BA.Clr(255, 255, 255);
        /// <summary>
        /// Default colors passed to LoadGeometry for each part. A section's Color key overrides
        /// them, and CleanupMechanism resets the color of any node that ends up without geometry.
        /// </summary>
        public static readonly Color32  ClrDieRail = BA.Clr(203, 202, 201);
        public static readonly Color32  ClrBeam = BA.Clr(203, 202, 201);
        public static readonly Color32  ClrFrame = BA.Clr(255, 255, 255);
        public static readonly Color32  ClrBAWagon = BA.Clr(255, 255, 255);
        public static readonly Color32  ClrBALift = BA.Clr(255, 255, 255);
        public static readonly Color32  ClrBAHinge = BA.Clr(74, 74, 74);
        public static readonly Color32  ClrACB = BA.Clr(176, 224, 255);
        public static readonly Color32  ClrBG = BA.Clr(124, 226, 157);
        public static readonly Color32  ClrBGStand = BA.Clr(74, 74, 74);
        public static readonly Color32  ClrXWagon = BA.Clr(238, 238, 238);
        public static readonly Color32  ClrZWagon = BA.Clr(238, 238, 238);
        public static readonly Color32  ClrYWagon = BA.Clr(238, 238, 238);
        public static readonly Color32  ClrBendGuard = BA.Clr(87, 87, 87);
        public static readonly Color32  ClrXRail = BA.Clr(74, 74, 74);
        /// <summary>
        /// Used by LoadBGSystem to recolor the right X wagon when the kinematic has a YAux stage.
        /// </summary>
        public static readonly Color32  ClrX5Drive = BA.Clr(74, 74, 74);
        public static readonly Color32  ClrSSRail = BA.Clr(203, 202, 201);
        public static readonly Color32  ClrSSWagon = BA.Clr(255, 255, 255);
        public static readonly Color32  ClrSSTable = BA.Clr(74, 74, 74);
    
        private static readonly Layer3 sLayer = new Layer3("0", Color32.White);
        /// <summary>
        /// Static, so parsed meshes are shared by every import run in the process. Keys are full
        /// file paths compared without regard to case, so the same model found through differently
        /// cased paths is parsed only once.
        /// </summary>
        private static readonly Dictionary<string,E3Mesh[]> sCache = new Dictionary<string, E3Mesh[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Comma-separated names of the mechanisms that each back gauge hangs from. LoadBGSystem
        /// writes it and LoadGaugeMech reads entry bg-1 for gauge bg, so it must be set before
        /// LoadGaugeMech runs.
        /// </summary>
        private string mBGHooks;
        /// <summary>
        /// Running count of decals placed during the whole import. It is never reset, so it fills
        /// the Decal, Decal2 and Decal3 slots in order of appearance across all parts, and any
        /// decal after the third gets no slot.
        /// </summary>
        private int mDecal;
        /// <summary>
        /// Machine being built. BuildMachine creates it and every Load method writes into it.
        /// </summary>
        private BendMachine BM;
        /// <summary>
        /// Root of the mechanism tree. Loaders attach parts to it or to named nodes found beneath
        /// it.
        /// </summary>
        private Mechanism M;
        private string mInDir;
        private string mOutDir;
        /// <summary>
        /// Set inside ImportTo to the Model subfolder of the output; the mesh and geo writers and
        /// the duplicate-mesh pass all work on this folder.
        /// </summary>
        private string mModelDir;
        /// <summary>
        /// Opened in ImportTo. Its current section is shared state that the Get helpers read from.
        /// </summary>
        private IniFile Ini;
    
        /// <summary>
        /// Only stores the input folder. No file is read until ImportTo.
        /// </summary>
        public ImportBendMC(string inputDir)
        {
            this.mInDir = inputDir;
        }
    
        //-------------------------------------------------------------------------------------------
        // ImportTo ////////////////////////////////////////////////////////////////////////////////
        //-------------------------------------------------------------------------------------------
        public BendMachine ImportTo(string outputDir)
        //-------------------------------------------------------------------------------------------
        {
            // BA.Migrating stays set for the whole conversion, and the finally block clears it
            // even when Fatal or a loader throws.
            try
            {
                BA.Migrating = true;

                // The INI must be in the input folder itself. Unlike model files, it is not
                // searched for in parent folders.
                string iniFile = Path.Combine(this.mInDir, "bmachine.ini");
                if (!iniFile.IsFile())
                    this.Fatal("File " + iniFile + " missing");

                // MacData is named as the starting section, so BuildMachine's unqualified reads of
                // keys such as Brand and OpenHeight come from MacData.
                this.Ini = new IniFile(iniFile, "MacData");
                int version = this.Ini["MacData"].GetN("Version");
                // A Version of zero stops the import before anything in the output folder is
                // touched.
                if (version == 0)
                    this.Fatal("Cannot import machine unless Version > 0");

                int id = this.Ini["MacData"].GetN("ID");
                // Accepted IDs fall in three bands unless BA.DeveloperMC is set. For example, 1500
                // and 405000 pass, while 2000 and 420000 fail.
                if (!BA.DeveloperMC && !id.Between(1001, 1999) && !id.Between(400000, 419999) && !id.Between(12000000, 12999999))
                    this.Fatal($"Invalid machine ID {id} (should be between 1001 .. 1999 or 400000 .. 419999 or 12000000 .. 12999999)");

                // With no output folder given, the folder comes from the ID; for example, ID 1001
                // goes to Machine/1001 under FX.DataDir.
                this.mOutDir = outputDir ?? $"{FX.DataDir}/Machine/{id}";
                // The target folder is emptied first. CleanupMechanism compares every file in the
                // Model folder, and the SAT copy does not overwrite, so leftovers from an earlier
                // import would affect both.
                BA.DeleteDirectory(mOutDir);
                // Creates the Model folder and stores its path in one step. Every geometry writer
                // below expects this folder to exist.
                Directory.CreateDirectory(this.mModelDir = this.mOutDir + "/Model");

                this.BuildMachine(id);
                // The machine and the mechanism tree are saved as two separate curl files in the
                // output root.
                AuCurl.Save(this.BM, this.mOutDir + "/machine.curl");
                AuCurl.Save(this.M, this.mOutDir + "/mechanism.curl");

                return this.BM;
            }
            finally
            {
                BA.Migrating = false;
            }
        }

        //-------------------------------------------------------------------------------------------
        private BendMachine BuildMachine(int id)
        //-------------------------------------------------------------------------------------------
        {
            // The current section is still MacData here, so every bare key in this initializer is
            // a MacData key. MinTonnageFactor defaults to 0.04 and DieRefHeight to 100 when
            // absent. Extra starts as an empty dictionary that LoadNCCode fills.
            BM = new BendMachine(this.GetS("MachineName"))
            {
                Id = id.ToString(),
                Brand = this.GetS("Brand"),
                Name = this.GetS("Name"),
                NCName = this.GetS("NCName"),
                EPost = this.GetEPost(this.GetS("Wibu")),
                OpenHeight = this.GetF("OpenHeight"),
                ClosedHeight = this.GetF("ClosedHeight"),
                TableLength = this.GetF("TableLength"),
                PunchValency = this.GetValency("PunchValency"),
                DieValency = this.GetValency("DieValency"),
                Tonnage = this.Ini.GetF("Tonnage"),
                MinTonnageFactor = this.Ini.GetF("MinTonnageFactor", 0.04),
                DieRefHeight = this.GetF("DieRefHeight", 100.0),
                Extra = new(),
            };

            if (this.GetB("UseProgramNo"))
                this.BM.Set(BendMachine.EFlags.UseProgramNo, true);

            if (this.GetB("PilzSafety"))
                this.BM.Set(BendMachine.EFlags.PilzSafety, true);

            // NCXCenter defaults to the middle of the table; for example, a TableLength of 3100
            // gives 1550.
            this.BM.NCXCenter = this.GetF("NCXCenter", this.BM.TableLength / 2.0);

            // Brand is compared without regard to case against three names. The Valdano flag is
            // set before the loaders run, so LoadTable's Valdano check sees it.
            if (this.BM.Brand.EqualsIC("TruBend") || this.BM.Brand.EqualsIC("TrumaBend") || this.BM.Brand.EqualsIC("VarioPress"))
                this.BM.Set(BendMachine.EFlags.Valdano);

            if (this.Ini.GetB("DontAutoFlipTool"))
                this.BM.Set(BendMachine.EFlags.DontAutoFlipTool);

            // The root is hidden and named from the machine's numeric ID. Visible parts are its
            // descendants.
            this.M = new Mechanism
            {
                IsVisible = false,
                Name = "BMC" + this.BM.IdN
            };

            // A blank NC name is stored as null.
            if (this.BM.NCName.IsBlank())
                this.BM.NCName = null;

            // Order matters. Table and Beam must exist before LoadACB and LoadBendGuard look up
            // DieBed and Beam. LoadGauges must fill Gauges before LoadBGSystem reads the strokes,
            // and LoadBGSystem sets the hooks that LoadGaugeMech uses. LoadOptions runs after
            // LoadACB so it can act on the ACB flags, and CleanupMechanism must come last.
            this.LoadNCCode();
            this.LoadFrame();
            this.LoadTable();
            this.LoadBeam();
            this.LoadGauges();
            this.LoadBGSystem();
            this.LoadGaugeMech();

            this.LoadClamps();
            this.LoadBendGuard();
            this.LoadACB();
            this.LoadSSTable();

            this.LoadMaterials();
            // The ToolMap section is read before the ToolID file, so keys that appear in both end
            // up with the file's value.
            this.LoadToolMap2();
            this.LoadToolMap();
            this.LoadFXSettings();
            this.LoadOptions();
            this.LoadExtraFiles();
            this.LoadSATFiles();
            this.CleanupMechanism();

            return this.BM;
        }
        //-------------------------------------------------------------------------------------------
        private void CleanupMechanism()
        //-------------------------------------------------------------------------------------------
        {
            // Nodes that carry no geometry get the Nil color. EnumTree is used here, while the
            // steps below use DeepEnumTree, which also visits variants.
            foreach (Mechanism mech in this.M.EnumTree)
            {
                if (mech.Geometry == null)
                    mech.Color = Color32.Nil;
            }

            // remove equal mesh files
            string[] meshFiles = Directory.GetFiles(mModelDir);
            // Every file directly in the Model folder is read into memory, whatever its extension.
            // The sat subfolder is not included, and nothing has been written there yet at this
            // point.
            var blobs = meshFiles.Select(a => File.ReadAllBytes(a)).ToArray();
            // Each file is compared with all earlier files. When a later file equals an earlier
            // one, references to the later name are rewritten to the earlier name and the later
            // file is deleted. For example, with A and B identical, every reference ending in B's
            // file name is changed to A and B is removed.
            for (int i1 = 1; i1 < meshFiles.Length; i1++)
            {
                for (int i2 = 0; i2 < i1; i2++)
                {
                    if (blobs[i2].SequenceEqual(blobs[i1]))
                    {
                        string mesh1 = Path.GetFileName(meshFiles[i1]);
                        string mesh2 = Path.GetFileName(meshFiles[i2]);
                        // EnumGeometry yields the items of a MultiGeometry as well as the
                        // MultiGeometry itself, so file references inside multi-part geometry are
                        // rewritten too.
                        foreach (GeometrySource g in DeepEnumTree(this.M).SelectMany(EnumGeometry))
                        {
                            if (g is FileGeometry fg && fg.File.EndsWith(mesh1))
                                fg.File = fg.File.Replace(mesh1, mesh2);

                            if (g is XExtrudedGeometry xeg && xeg.File.EndsWith(mesh1))
                                xeg.File = xeg.File.Replace(mesh1, mesh2);
                        }

                        BA.DeleteFile(meshFiles[i1]); // can throw!
                    }
                }
            }

            foreach (Mechanism mech in DeepEnumTree(this.M))
            {
                // A pair of geometries can only have equal file names once the step above has
                // pointed the second one at the first one's file, because MakeMechanism2D and
                // MakeMechanism3D give the second model its own "…2" name. That is why the merge
                // must run before this collapse.
                if (mech.Geometry is MultiGeometry mg && mg.Items.Length == 2 && this.GeometrySimilar(mg.Items[0], mg.Items[1]))
                    mech.Geometry = mg.Items[0];
            }

            // An Extra dictionary with no entries is stored as null.
            if (this.BM.Extra.Count == 0)
                this.BM.Extra = null;
        }
        //-------------------------------------------------------------------------------------------
        private static IEnumerable<Mechanism> DeepEnumTree(Mechanism mech)
        //-------------------------------------------------------------------------------------------
        {
            // Yields the node itself, then its variants, then recurses into its children. Variants
            // are not recursed into, so a variant's own children or variants are not visited.
            yield return mech;

            if (mech.Variants != null)
            {
                foreach (Mechanism m in mech.Variants)
                    yield return m;
            }

            if (mech.Children != null)
            {
                foreach (Mechanism c in mech.Children)
                {
                    foreach (Mechanism m2 in DeepEnumTree(c))
                        yield return m2;
                }
            }
        }
        //-------------------------------------------------------------------------------------------
        private bool GeometrySimilar(GeometrySource g1, GeometrySource g2)
        //-------------------------------------------------------------------------------------------
        {
            // Two extruded geometries count as the same only when file, shift and their single
            // span match. Any geometry with more than one span is never treated as the same.
            if (g1 is XExtrudedGeometry xeg1 && g2 is XExtrudedGeometry xeg2)
            {
                if (xeg1.File != xeg2.File)
                    return false;

                if (!xeg1.Shift.EQ(xeg2.Shift))
                    return false;

                if (xeg1.Spans.Length != 1 || xeg2.Spans.Length != 1)
                    return false;

                if (!xeg1.Spans[0].Equals(xeg2.Spans[0]))
                    return false;

                return true;
            }

            // File geometries must match in file, rotation and shift.
            if (g1 is FileGeometry fg1 && g2 is FileGeometry fg2)
            {
                if (fg1.File != fg2.File)
                    return false;

                if (!fg1.Rotate.EQ(fg2.Rotate))
                    return false;

                if (!fg1.Shift.EQ(fg2.Shift))
                    return false;

                return true;
            }

            // Geometries of different types, or of any other type, are never treated as the same,
            // so a mixed pair is never collapsed.
            return false;
        }
        //-------------------------------------------------------------------------------------------
        private IEnumerable<GeometrySource> EnumGeometry(Mechanism m)
        //-------------------------------------------------------------------------------------------
        {
            // A node without geometry yields nothing. Otherwise the items of a MultiGeometry come
            // first, followed by the geometry object itself.
            if (m.Geometry == null)
                yield break;

            if (m.Geometry is MultiGeometry mg)
            {
                foreach (GeometrySource g in mg.Items)
                    yield return g;
            }

            yield return m.Geometry;
        }
        //-------------------------------------------------------------------------------------------
        private void Fatal(string message)
        //-------------------------------------------------------------------------------------------
        {
            // Throws a plain Exception with the message. ImportTo's finally block still clears
            // BA.Migrating.
            throw new Exception(message);
        }
        //-------------------------------------------------------------------------------------------
        private DRange GetDRange(string key)
        //-------------------------------------------------------------------------------------------
        {
            // This and the other Get wrappers below read from whichever section the Ini has
            // selected and add no section of their own.
            return this.Ini.GetDRange(key);
        }
        //-------------------------------------------------------------------------------------------
        private EPost GetEPost(string name)
        //-------------------------------------------------------------------------------------------
        {
            // The name is matched without regard to case, and any text that does not parse falls
            // back to Free. Enum.TryParse also accepts numeric strings.
            if (Enum.TryParse<EPost>(name, true, out EPost post))
                return post;

            return EPost.Free;
        }
        //-------------------------------------------------------------------------------------------
        private bool GetB(string key)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetB(key);
        }
        //-------------------------------------------------------------------------------------------
        private bool GetB(string key, bool defValue)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetB(key, defValue);
        }
        //-------------------------------------------------------------------------------------------
        private float GetF(string key)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetF(key);
        }
        //-------------------------------------------------------------------------------------------
        private float GetF(string key, double defValue)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetF(key, defValue);
        }
        //-------------------------------------------------------------------------------------------
        private int GetN(string key)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetN(key);
        }
        //-------------------------------------------------------------------------------------------
        private Point3 GetP3(string key)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetP3(key);
        }
        //-------------------------------------------------------------------------------------------
        private string GetS(string key)
        //-------------------------------------------------------------------------------------------
        {
            return this.Ini.GetS(key);
        }
        //-------------------------------------------------------------------------------------------
        private EBValency[] GetValency(string key)
        //-------------------------------------------------------------------------------------------
        {
            // The value is a comma-separated list. A token with a positive integer value is mapped
            // through FX.MCAMIDToBValency, and any other token must be an EBValency name in any
            // letter case. For example, "Bottom,7" gives the Bottom member followed by the mapped
            // value of 7, while an unknown name is fatal.
            string values = this.GetS(key);

            return values.Split(',').Select(name => {
                EBValency val;
                if (name.ToInt() > 0)
                    val = FX.MCAMIDToBValency(name.ToInt());
                else if (!Enum.TryParse<EBValency>(name, true, out val))
                    Fatal("Unknown valency: " + name);
                return val;
            }).ToArray();
        }
        //-------------------------------------------------------------------------------------------
        private void LoadACB()
        //-------------------------------------------------------------------------------------------
        {
            // A disk count above zero creates the ACB config. The distance keys are read from the
            // ACB section that this lookup selected. ACBClassic defaults to true and ACBWireless
            // to false.
            int n = this.Ini["ACB"].GetN("MaxDiskMeasures");
            if (n > 0)
            {
                this.BM.ACB = new BendMachine.ACBConfig()
                {
                    MaxDiskMeasures = (short)n,
                    MinDistBetween = this.GetF("MinDistBetween"),
                    MinDistToCrowning = this.GetF("MinDistToCrowning"),
                    MaxDistCrowningToCenter = this.GetF("MaxDistCrowningToCenter"),
                };

                this.BM.Set(BendMachine.EFlags.ACBClassic, this.GetB("ACBClassic", true));
                this.BM.Set(BendMachine.EFlags.ACBWireless, this.GetB("ACBWireless"));
            }

            // The laser count is written into the config created by the disk branch above.
            n = this.Ini["ACB"].GetN("MaxLaserMeasures");
            if (n > 0)
                this.BM.ACB.MaxLaserMeasures = (short)n;

            // Optional part. LoadGeometry leaves the ACBLaserF section selected when it returns,
            // so the Stroke read below comes from that section. Both laser heads become X-axis
            // slides under DieBed, which LoadTable has already added.
            Mechanism mechL = this.LoadGeometry("ACBLaserF", ClrACB, true);
            if (!mechL.IsEmpty) // only when crowning device exists
            {
                Mechanism dieBed = this.M.FindChild("DieBed");

                mechL.Joint = Mechanism.EJoint.Translate;
                mechL.JVector = Vector3.XAxis;
                DRange stroke = this.GetDRange("Stroke");
                mechL.JMin = stroke.Min;
                mechL.JMax = stroke.Max;
                dieBed.AddChild(mechL);

                // Unlike the left head, the right head is required once the left one exists. A
                // blank Model here reaches MakeMechanismM3D and is fatal. Its Stroke is read again
                // from its own section.
                Mechanism mechR = this.LoadGeometry("ACBLaserR", ClrACB);
                mechR.Joint = Mechanism.EJoint.Translate;
                mechR.JVector = Vector3.XAxis;
                stroke = this.GetDRange("Stroke");
                mechR.JMin = stroke.Min;
                mechR.JMax = stroke.Max;
                dieBed.AddChild(mechR);

                this.BM.Set(BendMachine.EFlags.ACBLaser);

                // The laser rail is a fixed child of DieBed with no joint.
                Mechanism mechR2 = this.LoadGeometry("ACBLaserRail", ClrTable);
                dieBed.AddChild(mechR2);
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadBeam()
        //-------------------------------------------------------------------------------------------
        {
            // The beam moves along Z between ClosedHeight and OpenHeight; for example, 300 and 700
            // give a 400-unit travel.
            Mechanism beam = this.LoadGeometry("Beam", ClrBeam);

            beam.Joint = Mechanism.EJoint.Translate;
            beam.JVector = Vector3.ZAxis;
            beam.JMin = this.BM.ClosedHeight;
            beam.JMax = this.BM.OpenHeight;
            this.M.AddChild(beam);

            // The optional second beam part is a fixed child, so it moves with the beam.
            Mechanism beam2 = this.LoadGeometry("Beam2", ClrBeam, true);
            if (beam2.Geometry != null)
                beam.AddChild(beam2);
        }
        //-------------------------------------------------------------------------------------------
        private void LoadSSTable()
        //-------------------------------------------------------------------------------------------
        {
            // The rail model is optional, and without it there is no side-support table at all.
            // Each part below reads Stroke from its own section, which LoadGeometry leaves
            // selected: the wagon slides along Y on the rail and the table moves along Z on the
            // wagon.
            Mechanism rail = this.LoadGeometry("SSRail", ClrSSRail, true);
            if (rail.Geometry == null)
                return;

            this.BM.Set(BendMachine.EFlags.SSTable);

            this.M.AddChild(rail);

            Mechanism wagon = this.LoadGeometry("SSWagon", ClrSSWagon);
            DRange stroke = this.GetDRange("Stroke");
            rail.AddChild(wagon);
            this.SetAxis(wagon, Vector3.YAxis, stroke.Min, stroke.Max);

            Mechanism bed = this.LoadGeometry("SSTable", ClrSSTable);
            stroke = this.GetDRange("Stroke");
            wagon.AddChild(bed);
            this.SetAxis(bed, Vector3.ZAxis, stroke.Min, stroke.Max);
        }
        //-------------------------------------------------------------------------------------------
        private void LoadBendGuard()
        //-------------------------------------------------------------------------------------------
        {
            // A BeamWidth of zero or less means no bend guard, and the method returns before any
            // geometry is loaded.
            this.BM.BendGuardBeamWidth = (double) this.Ini["BendGuard"].GetF("BeamWidth");
            if (this.BM.BendGuardBeamWidth <= 0.0)
                return;

            this.BM.Set(BendMachine.EFlags.BendGuard);

            // The guard hangs from the beam and moves downward along negative Z between fixed
            // limits of 90 and 290. These limits are not read from the INI.
            Mechanism mech = this.LoadGeometry("BendGuard", ClrBendGuard);
                mech.Joint = Mechanism.EJoint.Translate;
                mech.JVector = -Vector3.ZAxis;
                mech.JMin = 90.0;
                mech.JMax = 290.0;

            Mechanism beam = this.M.FindChild("Beam");
            beam.AddChild(mech);

            // The optional cover is a fixed child of the beam, a sibling of the guard rather than
            // its child.
            Mechanism mech2 = LoadGeometry("BendGuardCover", ClrBendGuard, true);
            if (mech2.Geometry != null)
                beam.AddChild(mech2);
        }
        //-------------------------------------------------------------------------------------------
        private void LoadClamps()
        //-------------------------------------------------------------------------------------------
        {
            // A Count of zero means no punch clamps and no Clamp model is needed.
            int count = this.Ini["Clamp"].GetN("Count");
            if (count == 0)
                return;

            this.BM.Set(BendMachine.EFlags.PunchClamps);

            // The clamp mechanism is not added to the tree. Only its geometry is kept in ClampDef,
            // and MinPitch and Pitch are read from the Clamp section it left selected.
            Mechanism mech = this.LoadGeometry("Clamp", ClrBeam);
            this.BM.Clamp = new BendMachine.ClampDef
            {
                Count = count,
                MinPitch = this.GetF("MinPitch"),
                Pitch = this.GetF("Pitch"),
                Geometry = mech.Geometry,
            };
        }
        //-------------------------------------------------------------------------------------------
        private Mechanism.DecalData LoadDecal(E3Mesh mesh)
        //-------------------------------------------------------------------------------------------
        {
            // Builds a decal from a mesh on a DECAL: layer. The picture file is the layer name
            // after its six-character prefix plus ".png", so layer "DECAL:Logo" looks for Logo.png
            // in the input folder and its parents.
            Bound3 b = mesh.Bound;
            string outDir = this.mOutDir + "/Decal";
            Directory.CreateDirectory(outDir);

            string file = mesh.Layer.Name[6..] + ".png";

            string inputFile = this.LocateFile(file, true);
            // A missing or zero-length picture gives null, and the caller drops it.
            if (inputFile == null || new FileInfo(inputFile).Length == 0L)
                return null;

            File.Copy(inputFile, outDir + "/" + file, true);

            Figure fgr;
            using (Stream strm = BA.OpenRead(inputFile))
                fgr = Flux.Figure.LoadBitmap(strm);

            // Scale is world units per pixel, and the smaller of the two axes is used so the
            // picture fits inside the mesh's X–Z extent. For example, a bound of 200 by 100 with a
            // 400 by 100 pixel image gives 0.5 and 1.0, so the scale is 0.5.
            double scaleX = (b.XMax - b.XMin) / fgr.Width;
            double scaleZ = (b.ZMax - b.ZMin) / fgr.Height;
            Point3f cen = b.Midpoint;

            // The decal lies in the X–Z plane at the bound's midpoint, rounded to one decimal.
            Mechanism.DecalData dd = new Mechanism.DecalData
            {
                CS = new CoordSystem(Geo.P3(cen.X.Round(1), cen.Y.Round(1), cen.Z.Round(1)), Vector3.XAxis, Vector3.ZAxis),
                File = "Decal/" + file,
                Scale = Math.Min(scaleX, scaleZ).Round(2),
            };
            return dd;
        }
        //-------------------------------------------------------------------------------------------
        private void LoadFrame()
        //-------------------------------------------------------------------------------------------
        {
            // The frame is required. Frame2 and Frame3 are optional fixed children.
            Mechanism frame = this.LoadGeometry("Frame", ClrFrame);
            this.M.AddChild(frame);

            Mechanism frame2 = this.LoadGeometry("Frame2", ClrFrame, true);
            Mechanism frame3 = this.LoadGeometry("Frame3", ClrFrame, true);

            if (frame2.Geometry != null)
                frame.AddChild(frame2);

            if (frame3.Geometry != null)
                frame.AddChild(frame3);
        }
        //-------------------------------------------------------------------------------------------
        private Mechanism LoadGeometry(string name, Color32 color, bool optional = false, string geomFileName = null)
        //-------------------------------------------------------------------------------------------
        {
            // Selects the part's section. JAsDrawn and later bare keys come from it.
            string model = this.Ini[name].GetS("Model");
            double jAsDrawn = this.GetF("JAsDrawn");

            // An optional part with no model still gets a named Mechanism without geometry, so
            // callers test its Geometry or IsEmpty rather than null. A required part with a blank
            // model becomes ".3d" below and reaches MakeMechanismM3D, which calls Fatal.
            if (model.IsBlank() && optional)
                return new Mechanism
                {
                    Name = name,
                    Color = color,
                    JAsDrawn = jAsDrawn,
                };

            // A model name without a dot is treated as a layered .3d file.
            if (!model.Contains('.'))
                model += ".3d";

            string clrStr = this.GetS("Color");

            Mechanism m;
            // The choice depends only on Model's extension: .geo and .geo2 are extruded 2D
            // profiles, .3d is split by layer into sub-mechanisms, and anything else is converted
            // or copied as a mesh. The extension test is case-sensitive.
            if (model.EndsWith(".geo") || model.EndsWith(".geo2"))
                m = this.MakeMechanism2D(name, color, geomFileName);
            else if (!model.EndsWith(".3d"))
                m = this.MakeMechanism3D(name, color, geomFileName);
            else
                m = this.MakeMechanismM3D(name, name);

            m.JAsDrawn = jAsDrawn;
            // ChildsCrash and ParentsCrash set the collision flags on the returned node only, not
            // on the sub-parts created by MakeMechanismM3D.
            m.ChildsCollider = this.GetB("ChildsCrash");
            m.ParentsCollider = this.GetB("ParentsCrash");
            if (!clrStr.IsBlank()) 
                m.Color = new Color32(clrStr);

            // Variants live in sections such as "DieRail.VarA", "DieRail.VarB" and so on up to
            // VarJ, and loading stops at the first one with a blank Model. Each variant is loaded
            // recursively as a required part with no name. The section is then restored because
            // the recursion selected others, and callers read more keys from this part's section
            // afterward.
            string iniSectionSave = this.Ini.Section;
            const string abcdefghij = "ABCDEFGHIJ";
            for (int i = 0; i < abcdefghij.Length; i++)
            {
                char ch = abcdefghij[i];
                string iniSection = name + ".Var" + ch;
                if (this.Ini[iniSection].GetS("Model").IsBlank())
                    break;

                Mechanism mv = this.LoadGeometry(iniSection, color);
                mv.Name = null;

                if (m.Variants == null)
                    m.Variants = new[] { mv };
                else
                    m.Variants = m.Variants.Concat(mv).ToArray();
            }
            this.Ini.Section = iniSectionSave;
            return m;
        }
        //-------------------------------------------------------------------------------------------
        private void LoadTable()
        //-------------------------------------------------------------------------------------------
        {
            // Bed and rail are both required. A variant on either one sets its own flag.
            Mechanism bed = this.LoadGeometry("DieBed", ClrTable);
            Mechanism rail = this.LoadGeometry("DieRail", ClrDieRail);

            if (rail.Variants != null)
                this.BM.Set(BendMachine.EFlags.IAxisVariants);

            if (bed.Variants != null)
                this.BM.Set(BendMachine.EFlags.TableVariants);

            // With a hem table, the I-axis flags are passed through AndFlags with false. The table
            // moves along Z from 0 up to Opening, read with HemPoint and TipPoint from the
            // HemTable section.
            Mechanism hem = this.LoadGeometry("HemTable", ClrBGStand, true);
            if (hem.Geometry != null)
            {
                rail.AddChild(hem);
                this.BM.AndFlags(BendMachine.EFlags.IAxisDiscrete | BendMachine.EFlags.IAxisContinuous, false);

                BendMachine.HemTableConfig ht = new BendMachine.HemTableConfig
                {
                    Opening = this.GetF("Opening"),
                    HemPoint = this.GetP3("HemPoint"),
                    TipPoint = this.GetP3("TipPoint"),
                };

                hem.Joint = Mechanism.EJoint.Translate;
                hem.JVector = Vector3.ZAxis;
                hem.JMin = 0.0;
                hem.JMax = ht.Opening;

                this.BM.HemTable = ht;
            }
            else if (this.BM.IsValdano)
            {
                rail.Joint = Mechanism.EJoint.Translate;
                rail.JVector = Vector3.YAxis;
                // On Valdano machines without a hem table, the die rail slides ±30 along Y.
                rail.JMin = -30;
                rail.JMax = +30;
            }

            // The rail and its hem table go under the bed, and the bed goes under the root.
            bed.AddChild(rail);

            this.M.AddChild(bed);

            // DieBed2 and DieRail2 are optional fixed extras on the bed and the rail.
            Mechanism table2 = this.LoadGeometry("DieBed2", ClrTable, true);
            if (table2.Geometry != null)
                bed.AddChild(table2);

            Mechanism diaRail2 = this.LoadGeometry("DieRail2", ClrDieRail, true);
            if (diaRail2.Geometry != null)
                rail.AddChild(diaRail2);
        }
        //-------------------------------------------------------------------------------------------
        private void LoadGauges()
        //-------------------------------------------------------------------------------------------
        {
            BendMachine bm = this.BM;

            // Count, MaxYDiff, LockedYZ and ManualX are all read from the BGSystem section.
            int count = this.Ini["BGSystem"].GetN("Count");
            bm.BGMaxYDiff = this.Ini.GetDRange("MaxYDiff");
            bool lockedYZ = this.Ini.GetB("LockedYZ");
            bool manualX = this.Ini.GetB("ManualX");

            // T6Axis is the default. LockedYZ alone gives T4Axis, a MaxYDiff range with unequal
            // limits gives T5Axis, and ManualX gives T2Axis ahead of both. For example, LockedYZ=1
            // with MaxYDiff 0..0 and no ManualX gives T4Axis.
            bm.BGSystem = BendMachine.EBGSystem.T6Axis;
            if (lockedYZ)
            {
                bm.BGSystem = BendMachine.EBGSystem.T4Axis;
                if (bm.BGMaxYDiff.Min != bm.BGMaxYDiff.Max)
                    bm.BGSystem = BendMachine.EBGSystem.T5Axis;
                if (manualX)
                    bm.BGSystem = BendMachine.EBGSystem.T2Axis;
            }

            // An explicit BGSystem key overrides the result above, matched without regard to case.
            if (Enum.TryParse<BendMachine.EBGSystem>(this.Ini.GetS("BGSystem"), true, out BendMachine.EBGSystem bgSystem))
                bm.BGSystem = bgSystem;

            // T6Axis and any other value set no flags here.
            switch (bm.BGSystem)
            {
                case BendMachine.EBGSystem.T2Axis: bm.Set(BendMachine.EFlags.BGYTogether | BendMachine.EFlags.BGZTogether | BendMachine.EFlags.BGXManual); break;
                case BendMachine.EBGSystem.T4Axis: bm.Set(BendMachine.EFlags.BGYTogether | BendMachine.EFlags.BGZTogether); break;
                case BendMachine.EBGSystem.T5Axis: bm.Set(BendMachine.EFlags.BGZTogether | BendMachine.EFlags.BGY1NearY2); break;
            }

            bm.Gauges = new BackGaugeDef[count];
            // Gauges are numbered from 1 in the INI (BG1, BG2, …) and stored from index 0. Every
            // gauge except the last gets the BGSystem MinXSpacing as its gap to the next one.
            for (int bg = 1; bg <= bm.Gauges.Length; bg++)
            {
                BackGaugeDef gd = new BackGaugeDef();
                if (bg < bm.Gauges.Length)
                    gd.GapToNext = this.Ini["BGSystem"].GetF("MinXSpacing");

                // Reselects the BGn section after the BGSystem lookup above, so SurfaceCount and
                // the surface keys come from the gauge's own section. The six Stroke numbers are
                // passed with entries 0, 2 and 4 first, followed by 1, 3 and 5.
                List<double> fPoints = this.Ini["BG" + bg].GetFs("Stroke", 6);
                gd.Stroke = new Bound3(fPoints[0], fPoints[2], fPoints[4], fPoints[1], fPoints[3], fPoints[5]);

                int surfCnt = this.GetN("SurfaceCount");
                gd.Surfaces = new BGSurfDef[surfCnt];

                for (int si = 0; si < surfCnt; si++)
                {
                    BGSurfDef sd;
                    fPoints = this.Ini.GetFs("S" + si + "Params");

                    // The type name is matched without regard to case, and FLAT and FINGER use a
                    // different parameter layout than "1" and "2". For FLAT, with params 10, 35.5,
                    // …, DZ is 35.5 − 10 = 25.5 and the centre's Z is 10. For "1", with p3 = −20
                    // and p4 = 20, the centre's X is 0 and DX is 40.
                    switch (this.GetS("S" + si + "Type").ToUpper())
                    {
                        case "FLAT":
                        {
                            sd = new FlatBGSurfDef
                            {
                                Cen = Geo.P3(fPoints[2], fPoints[3], fPoints[0]),
                                DX = fPoints[4],
                                DZ = (fPoints[1] - fPoints[0]).Round(2),
                            };
                            break;
                        }
                        case "FINGER":
                        {
                            sd = new FingerBGSurfDef
                            {
                                Cen1 = Geo.P3(fPoints[2], fPoints[3], fPoints[0]), Rad1 = fPoints[4], SAng1 = fPoints[5], EAng1 = fPoints[6],
                                Cen2 = Geo.P2(fPoints[7], fPoints[8]), Rad2 = fPoints[9], SAng2 = fPoints[10], EAng2 = fPoints[11],
                                DZ = (fPoints[1] - fPoints[0]).Round(2),
                            };
                            bm.Set(BendMachine.EFlags.FingerGauges);
                            break;
                        }
                        case "1":
                        {
                            sd = new FlatBGSurfDef
                            {
                                DZ = fPoints[1] - fPoints[0],
                                Cen = Geo.P3((fPoints[3] + fPoints[4]) / 2.0, fPoints[2], fPoints[0]),
                                DX = (fPoints[4] - fPoints[3]).Round(2),
                            };
                            break;
                        }
                        case "2":
                        {
                            sd = new FingerBGSurfDef
                            {
                                DZ = fPoints[1] - fPoints[0],
                                Cen1 = Geo.P3(fPoints[2], fPoints[3], fPoints[0]), Rad1 = fPoints[4],
                                Cen2 = new Point2(fPoints[7], fPoints[8]), Rad2 = fPoints[9],
                                SAng1 = fPoints[5], EAng1 = fPoints[6], SAng2 = fPoints[10], EAng2 = fPoints[11],
                            };
                            break;
                        }
                        default:
                            throw new Exception("Unknown BG surface type");
                    }

                    // A surface is a support surface only when its Support value is exactly 1.
                    sd.Support = this.GetN("S" + si + "Support") == 1;
                    gd.Surfaces[si] = sd;
                }

                bm.Gauges[bg - 1] = gd;
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadGaugeMech()
        //-------------------------------------------------------------------------------------------
        {
            // Each gauge's own model is required and hangs from the node named at the same
            // position in mBGHooks. For example, with Floating and three gauges the list is
            // "BG1Z,BG2Z,BG3Z".
            for (int bg = 1; bg <= this.BM.BGCount; bg++)
            {
                Mechanism mech = this.LoadGeometry("BG" + bg, ClrBG);
                Mechanism hook = this.M.FindChild(mBGHooks.SplitCSV(',')[bg - 1]);
                hook.AddChild(mech);
            }
        }
        //-------------------------------------------------------------------------------------------
        private void SetAxis(Mechanism mech, Vector3 vec, double min, double max)
        //-------------------------------------------------------------------------------------------
        {
            // Accepts null so that callers can pass axes that a given kinematic never created.
            if (mech == null)
                return;

            mech.Joint = Mechanism.EJoint.Translate;
            mech.JVector = vec;
            mech.JMin = min;
            mech.JMax = max;
        }
        //-------------------------------------------------------------------------------------------
        private void LoadBGSystem()
        //-------------------------------------------------------------------------------------------
        {
            // Kinematic defaults to "Floating" and is matched exactly and with case below. Unknown
            // text throws BadCaseException.
            string kinematic = this.BM.BGKinematic = this.Ini["BGSystem"].GetS("Kinematic", "Floating");

            Mechanism bgSys = null;
            Mechanism x = null, y = null, z = null;
            Mechanism x2 = null, y2 = null, z2 = null;
            var wagons = new (Mechanism x, Mechanism y, Mechanism z)[this.BM.Gauges.Length];

            // The gauge stand is optional, but it is added to the root even without geometry so
            // that the chains below have a parent.
            this.M.AddChild(bgSys = this.LoadGeometry("BGSystem", ClrBGStand, true));

            const int LEFT = 0;
            // lr is the index of the right-hand gauge: 0 when there is one gauge, so both sides
            // use BG1's stroke, and 1 otherwise.
            int lr = Min(1, this.BM.Gauges.Length - 1);
            Bound3 strokeL = this.BM.Gauges[LEFT].Stroke;
            Bound3 strokeR = this.BM.Gauges[lr].Stroke;

            // The default hooks are the X wagons in order, for example "BG1X,BG2X,BG3X" for three
            // gauges. Some cases below replace this list.
            this.mBGHooks = string.Join(",", IntExtensions.Generate(this.BM.Gauges.Length).Select(a => "BG" + (a + 1) + "X"));

            switch (kinematic)
            {
                case "Y.Z.X1.X2":
                case "Y.Z.X1.YAux.X2":
                case "Y.Z.Rail.X1.X2":
                case "Y.Z.Rail.X1.YAux.X2":
                {
                    Mechanism xPlane;

                    // A shared Y carriage carries a shared Z carriage, then an optional X rail,
                    // then one X wagon per gauge. Every part is optional, so the named nodes exist
                    // even without geometry and the hooks can still find them.
                    bgSys.AddChild(y = this.LoadGeometry("BG1Y", ClrYWagon, true));
                    y.AddChild(z = this.LoadGeometry("BG1Z", ClrZWagon, true));
                    if (kinematic.ContainsIC("Rail"))
                        z.AddChild(xPlane = this.LoadGeometry("BGXRail", ClrXRail, true));
                    else
                        xPlane = z;

                    for (int bg = 0; bg < this.BM.Gauges.Length; bg++)
                    {
                        xPlane.AddChild(wagons[bg].x = this.LoadGeometry("BG" + (bg + 1) + "X", ClrXWagon, true));
                    }

                    x = wagons[LEFT].x;
                    x2 = wagons[lr].x;

                    if (!kinematic.ContainsIC(".YAux."))
                        break;

                    // With YAux, an extra Y slide rides on the right X wagon within the MaxYDiff
                    // range, and the second gauge hangs from that slide instead of its X wagon.
                    Mechanism yDiff;
                    x2.AddChild(yDiff = this.LoadGeometry("BGYDiff", ClrXWagon, true));
                    this.SetAxis(yDiff, Vector3.YAxis, this.BM.BGMaxYDiff.Min, this.BM.BGMaxYDiff.Max);

                    x2.Color = ClrX5Drive;
                    this.mBGHooks = "BG1X,BGYDiff";
                    break;
                }
                case "Z.Y.X1.X2":
                {
                    // Z and Y are swapped compared with the case above, and the X wagons ride on
                    // Y.
                    bgSys.AddChild(z = this.LoadGeometry("BG1Z", ClrZWagon, true));
                    z.AddChild(y = this.LoadGeometry("BG1Y", ClrYWagon, true));

                    for (int bg = 0; bg < this.BM.Gauges.Length; bg++)
                    {
                        y.AddChild(wagons[bg].x = this.LoadGeometry("BG" + (bg + 1) + "X", ClrXWagon, true));
                    }

                    x = wagons[LEFT].x;
                    x2 = wagons[lr].x;
                    break;
                }
                case "X1.Z1.Y1":
                {
                    // A single X, Z, Y chain under the stand, with gauges hanging from the Y
                    // nodes.
                    bgSys.AddChild(x = this.LoadGeometry("BG1X", ClrXWagon, true));
                    x.AddChild(z = this.LoadGeometry("BG1Z", ClrZWagon, true));
                    z.AddChild(y = this.LoadGeometry("BG1Y", ClrYWagon, true));
                    this.mBGHooks = "BG1Y,BG2Y";
                    break;
                }
                case "X1.Z1.Y1.X2.Z2.Y2":
                {
                    bgSys.AddChild(x = this.LoadGeometry("BG1X", ClrXWagon, true));
                    x.AddChild(z = this.LoadGeometry("BG1Z", ClrZWagon, true));
                    z.AddChild(y = this.LoadGeometry("BG1Y", ClrYWagon, true));

                    // A second, independent X, Z, Y chain for the right gauge.
                    bgSys.AddChild(x2 = this.LoadGeometry("BG2X", ClrXWagon, true));
                    x2.AddChild(z2 = this.LoadGeometry("BG2Z", ClrZWagon, true));
                    z2.AddChild(y2 = this.LoadGeometry("BG2Y", ClrYWagon, true));
                    this.mBGHooks = "BG1Y,BG2Y";
                    break;
                }
                case "Floating":
                case "X1.Y1.Z1.X2.Y2.Z2":
                {
                    // Each gauge gets its own X, Y, Z chain and hangs from its Z node. The first
                    // two hooks are preset, and the loop appends hooks from the third gauge
                    // onward.
                    this.mBGHooks = "BG1Z,BG2Z";
                    for (int bg = 0; bg < BM.Gauges.Length; bg++)
                    {
                        int bg1 = bg + 1;
                        bgSys.AddChild(x = this.LoadGeometry("BG" + bg1 + "X", ClrXWagon, true));
                        x.AddChild(y = this.LoadGeometry("BG" + bg1 + "Y", ClrYWagon, true));
                        y.AddChild(z = this.LoadGeometry("BG" + bg1 + "Z", ClrZWagon, true));
                        wagons[bg] = (x, y, z);
                        if (bg > 1)
                            this.mBGHooks += ",BG" + bg1 + "Z";
                    }
                    (x, y, z) = wagons[LEFT];
                    (x2, y2, z2) = wagons[lr];
                    break;
                }
                default:
                    throw new BadCaseException(kinematic);
            }

            // The left chain takes gauge 0's limits and the right chain takes gauge lr's limits.
            // In the Y.Z and Z.Y cases, the shared Y and Z carriages take the left gauge's limits,
            // and axes left null are skipped.
            this.SetAxis(x, Vector3.XAxis, strokeL.XMin, strokeL.XMax);
            this.SetAxis(x2, Vector3.XAxis, strokeR.XMin, strokeR.XMax);
            this.SetAxis(y, Vector3.YAxis, strokeL.YMin, strokeL.YMax);
            this.SetAxis(y2, Vector3.YAxis, strokeR.YMin, strokeR.YMax);
            this.SetAxis(z, Vector3.ZAxis, strokeL.ZMin, strokeL.ZMax);
            this.SetAxis(z2, Vector3.ZAxis, strokeR.ZMin, strokeR.ZMax);

            // Gauges from the third one on get their own limits. In Floating all three axes are
            // set, in the Y.Z and Z.Y cases only the X wagon exists, and in the other cases the
            // entries are empty and SetAxis skips them.
            for (int bg = 2; bg < this.BM.Gauges.Length; bg++)
            {
                var (x0, y0, z0) = wagons[bg];
                Bound3 stroke0 = this.BM.Gauges[bg].Stroke;
                this.SetAxis(x0, Vector3.XAxis, stroke0.XMin, stroke0.XMax);
                this.SetAxis(y0, Vector3.YAxis, stroke0.YMin, stroke0.YMax);
                this.SetAxis(z0, Vector3.ZAxis, stroke0.ZMin, stroke0.ZMax);
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadMaterials()
        //-------------------------------------------------------------------------------------------
        {
            Dictionary<string, string> map = new();

            // In the Materials section, the Names key gives the material list and every other key
            // becomes a map entry. The map is stored only when it has at least one entry.
            foreach (var pair in this.Ini.GetSection("Materials"))
            {
                if (pair.Key == "Names")
                    this.BM.Materials = pair.Value.SplitCSV();
                else
                    map[pair.Key] = pair.Value;
            }
            if (map.Count > 0)
                this.BM.MaterialMap = map;
        }
        //-------------------------------------------------------------------------------------------
        private void LoadToolMap2()
        //-------------------------------------------------------------------------------------------
        {
            Dictionary<string, string> map = new();
            // Copies the ToolMap section as is, storing the map only when it is non-empty.
            foreach (var pair in this.Ini.GetSection("ToolMap"))
            {
                map[pair.Key] = pair.Value;
            }
            if (map.Count > 0)
                this.BM.ToolMap = map;
        }
        //-------------------------------------------------------------------------------------------
        private E3Mesh[] LoadMeshes(string file)
        //-------------------------------------------------------------------------------------------
        {
            // On a cache miss, the external Trek tool writes a temporary .l3d next to the source
            // file, which is read and then deleted. Meshes without triangles are dropped before
            // caching.
            if (!sCache.TryGetValue(file, out E3Mesh[] result))
            {
                string lw3DFile = Path.ChangeExtension(file, "l3d");
                FX.RunTrek("3DtoL3D", file, lw3DFile);
                Model3 model = LWModelReader.Load(lw3DFile);
                File.Delete(lw3DFile);
                result = model.Entities.OfType<E3Mesh>().Where(a => a.Mesh.TriangleCount > 0).ToArray();
                sCache[file] = result;
            }
            return result;
        }
        //-------------------------------------------------------------------------------------------
        private void LoadToolMap()
        //-------------------------------------------------------------------------------------------
        {
            // The tool map file is named by the MacData ToolMap key plus ".ini" and searched from
            // the input folder upward. A missing file is skipped without error.
            string fn = this.Ini["MacData"].GetS("ToolMap") + ".ini";

            fn = this.LocateFile(fn, true);
            if (fn == null)
                return;

            IniFile ini = new IniFile(fn, "ToolID");

            // Entries are written in key order into BM.ToolMap and overwrite keys that already
            // came from the ToolMap section.
            foreach (var pair in ini.GetSection("ToolID").OrderBy(a => a.Key))
            {
                this.BM.ToolMap[pair.Key] = pair.Value;
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadSATFiles()
        //-------------------------------------------------------------------------------------------
        {
            // Copies one SAT file from the input folder into Model/sat if it exists. The copy does
            // not overwrite, which is fine because the output folder was emptied at the start.
            void CopySAT(string name)
            {
                string input = this.mInDir + "/" + name + ".sat";
                if (!File.Exists(input))
                    return;

                File.Copy(input, this.mModelDir + "/sat/" + name + ".sat");
            }

            if (this.BM.UseSATFiles)
            {
                Directory.CreateDirectory(this.mModelDir + "/sat");

                CopySAT("Base");
                CopySAT("Beam");
                CopySAT("IAxis");
                // With one gauge the file is BG.sat; otherwise BG1.sat and BG2.sat are copied.
                if (this.BM.BGCount == 1)
                    CopySAT("BG");
                else
                {
                    CopySAT("BG1");
                    CopySAT("BG2");
                }
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadExtraFiles()
        //-------------------------------------------------------------------------------------------
        {
            string file;
            // The template file is located from the input folder upward and copied under its own
            // name into the output root. A blank key or a missing file is skipped.
            file = this.Ini["ExtraFiles"].GetS("Template");
            if (file.IsBlank())
                return;

            string inputFile = this.LocateFile(file, true);
            if (inputFile == null)
                return;

            File.Copy(inputFile, mOutDir + "/" + file, true);
        }
        //-------------------------------------------------------------------------------------------
        private void LoadFXSettings()
        //-------------------------------------------------------------------------------------------
        {
            // Tests whether the object has a public property with that name before handing the raw
            // string value to BA.SetField. It returns false when there is no such property, so the
            // caller can try the next target.
            bool TrySetProperty(object obj, string propName, object value)
            {
                System.Reflection.PropertyInfo p = obj.GetType().GetProperty(propName);
                if (p == null)
                    return false;

                BA.SetField(obj, propName, value);
                return true;
            }

            FluxSettings aFXSettings = FX.Settings;
            var dic = new Dictionary<SH, object>();

            // The settings are built on a fresh backing dictionary, and only Site is taken from
            // the live FX.Settings.
            var holder = new SheafHolder("Test", dic, aFXSettings.Site);
            var fxsDef = new FluxSettings(holder);

            bool saveSettings = false;
            foreach (var pair in this.Ini.GetSection("Settings"))
            {
                switch (pair.Key)
                {
                    // Enum names are matched with case here, and unknown entries are skipped
                    // without error. These three special keys continue the loop without setting
                    // saveSettings.
                    case "ACBSystems":
                        List<EACBSystem> list = new();
                        string[] strs = pair.Value.SplitCSV();
                        for (int i = 0; i < strs.Length; i++)
                        {
                            string str = strs[i];
                            if (Enum.TryParse<EACBSystem>(str, out EACBSystem val))
                                list.Add(val);
                        }
                        fxsDef.Bend.ACBSystems = list.ToArray();
                        continue;
                    case "ShowBDieRail":
                        // Only a true value adds an entry, so false leaves the display option at
                        // its default.
                        if (BA.Convert<bool>(pair.Value))
                            dic[SH.ShowBDieRail] = EShading.Normal;
                        continue;
                    case "ShowBRam":
                        if (BA.Convert<bool>(pair.Value))
                            dic[SH.ShowBRam] = EShading.Normal;
                        continue;
                }

                // Targets are tried in a fixed order and the first one with a matching property
                // wins. A key is written to only one object, and a key no target has is reported
                // on the console.
                if (TrySetProperty(fxsDef.Bend.OpDefault, pair.Key, pair.Value) ||
                    TrySetProperty(fxsDef.Bend, pair.Key, pair.Value) || 
                    TrySetProperty(fxsDef.Bend.Cell, pair.Key, pair.Value) || 
                    TrySetProperty(fxsDef.Bend.Outputs, pair.Key, pair.Value) || 
                    TrySetProperty(fxsDef.Bend.View, pair.Key, pair.Value))
                    saveSettings = true;
                else
                    Console.WriteLine("Unknown key {0} in Settings", pair.Key);
            }

            if (saveSettings)
            {
                // The settings file is written only if at least one property was set.
                FX.SavingSettings = true;
                using (StreamWriter w = new StreamWriter(this.mOutDir + "/settings.curl"))
                    fxsDef.Save(w, true);
                FX.SavingSettings = false;
            }
        }
        //-------------------------------------------------------------------------------------------
        private void LoadOptions()
        //-------------------------------------------------------------------------------------------
        {
            // Without an Options section the ACB flags from LoadACB stay as they are. Otherwise
            // the three ACB flags are passed through AndFlags with the section's values, so these
            // keys are read from Options.
            if (!this.Ini.SetSection("Options"))
                return;

            this.BM.AndFlags(BendMachine.EFlags.ACBClassic, this.Ini.GetB("ACBClassic"));
            this.BM.AndFlags(BendMachine.EFlags.ACBWireless, this.Ini.GetB("ACBWireless"));
            this.BM.AndFlags(BendMachine.EFlags.ACBLaser   , this.Ini.GetB("ACBLaser"));
        }
        //-------------------------------------------------------------------------------------------
        private void LoadNCCode()
        //-------------------------------------------------------------------------------------------
        {
            this.BM.NCExtension = this.Ini["NCCode"].GetS("Extension");
            // The extension is compared with case. These three extensions enable SAT files and
            // bumping, which LoadSATFiles relies on later.
            switch (this.BM.NCExtension)
            {
                case "beldavex":
                case "bnc":
                case "gecco":
                    this.BM.Set(BendMachine.EFlags.SATFiles | BendMachine.EFlags.CanBump);
                    break;
            }

            // ControlType is read from the NCCode section, and a blank value is stored as null.
            this.BM.ControlType = GetS("ControlType");
            if (this.BM.ControlType.IsBlank())
                this.BM.ControlType = null;

            ENCType type = ENCType.None;
            string NCType = GetS("Type");
            // Type accepts either an enum name or its number, such as 96 for ValdanoB23. Unknown
            // text parses to 0 and becomes None.
            if (!Enum.TryParse<ENCType>(NCType, true, out type))
                type = (ENCType)NCType.ToInt();

            // None, including a numeric 0, marks the machine as having no NC output.
            if (type == ENCType.None)
                this.BM.Set(BendMachine.EFlags.NoCode);

            this.Ini.Section = "Extra";
            // The post script is named after the control type; for example, Type=Cybelec gives
            // "wad:Post/Bend/Cybelec.hx". A number with no member, such as 50, gives "50.hx".
            this.BM.Post = $"wad:Post/Bend/{type}.hx";
            // Copies the Extra section into BM.Extra in key order.
            foreach (var pair in this.Ini.GetSection("Extra").OrderBy(a => a.Key))
            {
                this.BM.Extra[pair.Key] = pair.Value;
            }

            // ModevaRA gets an Extra marker and reuses the Cybelec post script in place of its
            // own.
            if (type == ENCType.ModevaRA)
            {
                this.BM.Extra["ModevaRA"] = "1";
                this.BM.Post = "wad:Post/Bend/Cybelec.hx";
            }
        }
        //-------------------------------------------------------------------------------------------
        private string LocateFile(string file, bool optional = false)
        //-------------------------------------------------------------------------------------------
        {
            // Searches the input folder and then each parent folder. For example, with input
            // /a/b/c it tries /a/b/c/x, then /a/b/x, and so on, stopping once the folder path is
            // three characters or shorter, as with a drive root. A missing optional file returns
            // null, and a missing required file is fatal.
            string dir = this.mInDir;
            while (true)
            {
                string fn = Path.Combine(dir, file);

                if (File.Exists(fn))
                    return fn;

                if (dir.Length <= 3)
                {
                    if (optional)
                        return null;
                    this.Fatal("File " + file + " missing");
                }

                string dx = Path.GetDirectoryName(dir);
                dir = dx;
            }
        }
        //-------------------------------------------------------------------------------------------
        private Mechanism MakeMechanism2D(string name, Color32 color, string geomFileName = null)
        //-------------------------------------------------------------------------------------------
        {
            List<GeometrySource> gss = new();
            // Reads numbered key sets from the current section: Model, XSpan and Shift, then
            // Model2, XSpan2 and Shift2, and so on, until a blank Model key. For example,
            // Model=rail.geo and Model2=rail2.dxf for part DieRail give Model/DieRail.geo and
            // Model/DieRail2.geo, combined in a MultiGeometry.
            for (int i = 1; true; i++)
            {
                string modelKey = "Model";
                string spanKey  = "XSpan";
                string shiftKey = "Shift";
                string geomName = geomFileName ?? name;

                if (i > 1)
                {
                    modelKey += i;
                    shiftKey += i;
                    spanKey  += i;
                    geomName += i;
                }

                string file = this.GetS(modelKey);
                if (file.IsBlank())
                    break;

                string fn = this.LocateFile(file);
                string extx = Path.GetExtension(fn).ToLower();
                // .geo and .geo2 files are copied as they are. For .geo, a matching .crash.geo
                // file is copied along with it under the part's name.
                if (extx == ".geo" || extx == ".geo2")
                {
                    File.Copy(fn, this.mModelDir + "/" + geomName + extx, true);
                    if (extx == ".geo")
                    {
                        string crash = fn.Replace(".geo", ".crash.geo");
                        if (crash.IsFile())
                            File.Copy(crash, this.mModelDir + "/" + geomName + ".crash.geo", true);
                    }
                }
                else
                {
                    // Any other drawing format is loaded and written out as .geo.
                    Drawing2 d = FX.LoadDrawing(fn);
                    GEOWriter.Save(d, this.mModelDir + "/" + geomName + ".geo");
                    extx = ".geo";
                }

                gss.Add(new XExtrudedGeometry($"Model/{geomName}" + extx, GetDRange(spanKey), Ini.GetV3(shiftKey)));
            }

            // LoadGeometry only calls this when Model is not blank, so the list has at least one
            // entry.
            GeometrySource g = gss[0];
            if (gss.Count > 1)
                g = new MultiGeometry(gss.ToArray());

            return new Mechanism
            {
                Name = name,
                Color = color,
                Geometry = g,
            };
        }
        //-------------------------------------------------------------------------------------------
        private Mechanism MakeMechanism3D(string name, Color32 color, string geomFileName = null)
        //-------------------------------------------------------------------------------------------
        {
            // Conversions use the lowest level of detail.
            var keys = FX.MakeIOKeys;
    
            keys["LOD"] = "ExtraLow";

            List<GeometrySource> gss = new();
            for (int i = 1; true; i++)
            {
                string modelKey = "Model";
                string shiftKey = "Shift";
                string geomName = geomFileName ?? name;

                if (i > 1)
                {
                    modelKey += i;
                    shiftKey += i;
                    geomName += i;
                }

                string file = this.GetS(modelKey);
                if (file.IsBlank())
                    break;

                string fn = this.LocateFile(file);
                string extx = Path.GetExtension(fn).ToLower();
                // .mesh and .mesh2 files are copied as they are, and other model formats are
                // loaded and saved as .mesh. Each numbered model keeps its own Shift.
                if (extx == ".mesh" || extx == ".mesh2")
                {
                    File.Copy(fn, this.mModelDir + "/" + geomName + extx, true);
                }
                else
                {
                    Model3 mod = FX.LoadModel(fn, keys);
                    MeshWriter.Save(mod, this.mModelDir + "/" + geomName + ".mesh", "");
                    extx = ".mesh";
                }
                gss.Add(new FileGeometry($"Model/{geomName}" + extx, Ini.GetV3(shiftKey)));
            }

            GeometrySource g = gss[0];
            if (gss.Count > 1)
                g = new MultiGeometry(gss.ToArray());

            Mechanism mech = new Mechanism
            {
                Name = name,
                Color = color,
                Geometry = g,
            };

            // Up to three decals per part come from the Decal, Decal2 and Decal3 keys with
            // matching Pos and Scale keys. A decal whose path starts with "wad:" is used as is,
            // and any other decal is located and copied into the Decal folder. The slot it fills
            // comes from the import-wide mDecal counter, not from the key number.
            for (int i = 1; i <= 3; i++)
            {
                string decalKey = "Decal";
                if (i > 1)
                    decalKey += i;

                string decal = this.GetS(decalKey);
                if (!decal.IsBlank())
                {
                    if (!decal.StartsWith("wad:"))
                    {
                        string inputFile = this.LocateFile(decal);
                        string outputDir = mOutDir + "/Decal";
                        Directory.CreateDirectory(outputDir);
                        File.Copy(inputFile, outputDir + "/" + decal, true);

                        decal = $"Decal/{decal}";
                    }

                    Mechanism.DecalData dd = new Mechanism.DecalData
                    {
                        File = decal,
                        CS = new CoordSystem(this.GetP3(decalKey + "Pos"), Vector3.XAxis, Vector3.ZAxis),
                        Scale = this.GetF(decalKey + "Scale").Round(2),
                    };
                    switch (++mDecal)
                    {
                        case 1: mech.Decal = dd; break;
                        case 2: mech.Decal2 = dd; break;
                        case 3: mech.Decal3 = dd; break;
                    }
                }
            }

            return mech;
        }
        //-------------------------------------------------------------------------------------------
        private Mechanism MakeMechanismM3D(string name, string mechName, string meshName = null)
        //-------------------------------------------------------------------------------------------
        {
            Mechanism result = null;

            // The layered model is required, and a blank Model in this section is fatal.
            string file = this.GetS("Model");
            if (file.IsBlank())
                this.Fatal("Model= missing in section " + this.Ini.Section);

            string fn = this.LocateFile(file);

            E3Mesh[] meshes = this.LoadMeshes(fn);
            // Layers are processed in name order, one entry per mesh. For example, layers "Body",
            // "Cover" and "DECAL:Logo" give the main part from Body, a child named with suffix 2
            // from Cover, and a decal from Logo.png.
            var layers = meshes.Select(a => a.Layer).OrderBy(a => a.Name).ToList();

            List<Mechanism.DecalData> decals = new();

            int cMech = 0;
            // The Shift is stored on each FileGeometry, while the written mesh files stay
            // unshifted. Only decal meshes are moved by it, so that decal positions match the
            // shifted parts.
            var shift = Ini.GetV3("Shift");
            Matrix3 xform = Matrix3.Translation(shift);
            for (int ix = 0; ix < layers.Count; ix++)
            {
                Mesh3[] ms = meshes.Where(a => a.Layer == layers[ix]).Select(a => a.Mesh).ToArray();
                // The prefix check ignores case. Only the first mesh on a DECAL layer is used, and
                // it never becomes a part.
                if (layers[ix].Name.StartsWithIC("DECAL:"))
                {
                    E3Mesh mx  = meshes.First(a => a.Layer == layers[ix]);
                    mx.Xform(xform);
                    decals.AddNonNull(this.LoadDecal(mx));
                    continue;
                }

                // The first non-decal layer becomes the returned part, and later layers become
                // children flagged to collide with their parent. Each one gets a numbered name and
                // mesh file, such as Beam, Beam2, Beam3 and so on, and takes its layer's color.
                cMech++;

                string cMechStr = mechName;
                if (cMech > 1)
                    cMechStr += cMech.ToString();

                string meshName_ = meshName ?? mechName;
                if (cMech > 1)
                    meshName_ += cMech.ToString();

                Mechanism sub = new Mechanism
                {
                    Name = cMechStr,
                    Geometry = new FileGeometry(@"Model/" + meshName_ + @".mesh", shift),
                    Color = layers[ix].Color,
                };
                if (result == null)
                    result = sub;
                else
                {
                    sub.ParentsCollider = true;
                    result.AddChild(sub);
                }

                string outputDir = this.mOutDir + "/Model";
                Directory.CreateDirectory(outputDir);
                MeshWriter.Save(ms, outputDir + "/" + meshName_ + ".mesh");
            }

            // Decals from all layers attach to the top part, in the import-wide slot order.
            foreach (var d in decals)
            {
                switch (++this.mDecal)
                {
                    case 1: result.Decal = d; break;
                    case 2: result.Decal2 = d; break;
                    case 3: result.Decal3 = d; break;
                }
            }

            return result;
        }
    }
}
