using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;


//<summary>
// namespace:   Flux
// class:       LaserDBExchange
// description:
//  Class that allows import / ecport of LaserDB to/from other XML files. The main idea is to read from/save to more human
//  readable files.
//</summary>


namespace Flux
{
    /// <summary>
    /// Exports a LaserDB book to an exchange XML file in a more human-readable format and imports
    /// such exchange files back into a LaserDB book.
    /// </summary>
    public static class LaserDBExchange
    {
        private class Book
        {
            public List<Page> Pages = new List<Page>();


            public static Book From(LaserDBBook laserDBBook)
            {
                Book res = new Book();
                foreach (LaserDBPage page in laserDBBook.Pages)
                    res.Pages.Add(Page.From(page));
                return res;
            }


            public LaserDBBook Create(string macId)
            {
                // The new book is always created with these fixed id lists, whatever the file
                // contained.
                LaserDBBook res = new LaserDBBook(macId,
                    new int[] { 2, 5, 6, 7 },
                    new int[] { 7, 11 },
                    new int[] { });
                // Page ids are handed out from 1 in file order, so ids in the file have no effect;
                // FromXML can realign them with an existing book through SynchIds.
                int id = 1;

                foreach (Page page in Pages)
                    res.Pages.Add(page.Create(res, id++));

                return res;
            }


            public XElement ToXML()
            {
                // PageCount is informational; LoadXML never reads it and counts the Page elements
                // instead.
                XElement root = new XElement("Book", new XAttribute("PageCount", Pages.Count));
                foreach (Page page in Pages)
                {
                    XElement el = new XElement("Page");
                    page.Transfer(new XMLShifter(el, false));
                    root.Add(el);
                }
                return root;
            }
        }

        //
        // class:       Page
        // purpose:     Represents Page which is nothing else but parameters configuration for a given material, that is
        //              possible now to export/import
        // description:
        /// <summary>
        /// Class that implements a Page for export/import
        /// </summary>
        private class Page
        {
            public string PageName, Material;
            public double Thickness;
            public Sheaf.EFilm Film;
            public Sheaf.ETreatment SurfaceTreatment;
            public EGasTypes Gas;
            public double AccelerationLimit, FocalLength;
            public string LenseName, Remarks;
            public bool SupportsFlyline, InnerCCW, OuterCCW;
            public double FlylineThreshold, CornerDwellTime, MicrojointLength, PartGap;
            public bool DwellAtUnroundedCorners;
            public List<PathCondition> PathConditions = new List<PathCondition>();
            public List<PointCondition> PointConditions = new List<PointCondition>();


            /// <summary>
            /// Creates page instance from persistant data
            /// </summary>
            /// <param name="laserDBPage">Source page</param>
            /// <returns>Page instance</returns>
            public static Page From(LaserDBPage laserDBPage)
            {
                LaserCAMSettings laser = new LaserCAMSettings(laserDBPage);
                CutCAMSettings cut = new CutCAMSettings(laserDBPage);
                Page res = new Page()
                {
                    AccelerationLimit = laserDBPage.AccelerationLimit,
                    DwellAtUnroundedCorners = laser.CornerDwell,
                    CornerDwellTime = laser.CornerDwellTime,
                    Film = laserDBPage.Film,
                    FlylineThreshold = laser.StitchCutDist,
                    FocalLength = laserDBPage.FocalLength,
                    Gas = laserDBPage.GasType,
                    InnerCCW = laser.InnerCCW,
                    OuterCCW = laser.OuterCCW,
                    LenseName = laserDBPage.Lense,
                    Material = laserDBPage.Material,
                    MicrojointLength = cut.WirejointWidth,
                    PageName = laserDBPage.PageName,
                    PartGap = new NestSettings(laserDBPage).PartGap,
                    Remarks = laserDBPage.Remarks,
                    SurfaceTreatment = laserDBPage.SurfaceTreatment,
                    Thickness = laserDBPage.Thickness,
                    SupportsFlyline = laserDBPage.ProcOptions.HasFlag(ELaserProcessOptions.FlyLine)
                };

                // Conditions are exported in Id order, so the file lists them the same way
                // regardless of how Conds is stored; kinds other than Path and Point are left out
                // of the export.
                foreach (LaserCondition lc in laserDBPage.Conds.OrderBy((LaserCondition a) => { return a.Id; }))
                {
                    if (lc.Kind == LaserCondition.EKind.Path)
                        res.PathConditions.Add(PathCondition.From(lc));
                    else if (lc.Kind == LaserCondition.EKind.Point)
                        res.PointConditions.Add(PointCondition.From(lc));
                }

                return res;
            }


            public LaserDBPage Create(LaserDBBook owner, int pageId)
            {
                // The material is looked up by name; the result of Find for an unknown name is
                // passed on as is.
                LaserDBPage res = new LaserDBPage(pageId, owner, Flux.Material.Find(Material, false), 
                    (float)Thickness, PageName)
                {
                    AccelerationLimit = (float)AccelerationLimit,
                    Film = Film,
                    GasType = Gas,
                    FocalLength = (float)FocalLength,
                    Lense = LenseName,
                    ProcType = ELaserProcessTypes.Standard,
                    ProcOptions = SupportsFlyline ? ELaserProcessOptions.FlyLine : ELaserProcessOptions.None,
                    Remarks = Remarks,
                    SurfaceTreatment = SurfaceTreatment,
                    SHDict = new Dictionary<SH, object>()
                    {
                        { SH.PROC_InnerCCW, InnerCCW },
                        { SH.PROC_OuterCCW, OuterCCW },
                        { SH.PROC_FlylineThreshold, (float)FlylineThreshold},
                        { SH.PROC_DwellTime, (float)CornerDwellTime},
                        { SH.PROC_MJLength, (float)MicrojointLength},
                        { SH.PROC_PartGap, (float)PartGap},
                        { SH.PROC_DwellAtUnrounded, DwellAtUnroundedCorners}
                    }
                };

                foreach (PathCondition condition in PathConditions)
                    res.Conds.Add(condition.Create(res));

                foreach (PointCondition condition in PointConditions)
                    res.Conds.Add(condition.Create(res));

                return res;
            }


            public void Transfer(XMLShifter shifter)
            {
                // The page name is stored under "Name", not under the field name; renaming either
                // side breaks existing files.
                shifter.TransferString("Name", ref PageName).
                    TransferString(nameof(Material), ref Material);

                shifter.TransferDouble(nameof(Thickness), 0, 99, ref Thickness).
                    TransferEnum(nameof(Film), ref Film);

                shifter.TransferEnum(nameof(SurfaceTreatment), ref SurfaceTreatment).
                    TransferEnum(nameof(Gas), ref Gas);

                shifter.TransferDouble(nameof(AccelerationLimit), 0, double.MaxValue, ref AccelerationLimit).
                    TransferDouble(nameof(FocalLength), 0, double.MaxValue, ref FocalLength);

                shifter.TransferString(nameof(LenseName), ref LenseName).
                    TransferString(nameof(Remarks), ref Remarks);

                shifter.TransferBool(nameof(InnerCCW), ref InnerCCW).
                    TransferBool(nameof(OuterCCW), ref OuterCCW);

                // FlylineThreshold has no range check, unlike the other distances around it.
                shifter.TransferDouble(nameof(FlylineThreshold), ref FlylineThreshold).
                    TransferDouble(nameof(CornerDwellTime), 0, 99, ref CornerDwellTime);

                shifter.TransferDouble(nameof(MicrojointLength), 0, 99, ref MicrojointLength).
                    TransferDouble(nameof(PartGap), 0, 999, ref PartGap);

                shifter.TransferBool(nameof(SupportsFlyline), ref SupportsFlyline).
                    TransferBool(nameof(DwellAtUnroundedCorners), ref DwellAtUnroundedCorners);

                // Child conditions are not attributes, so they are handled separately; reading
                // replaces both lists, so conditions already on the page are discarded.
                if (shifter.Reading)
                {
                    PathConditions = new List<PathCondition>();
                    // Only direct PathCond and PointCond children are read, each with its own
                    // reading shifter; any single bad attribute aborts the whole import.
                    foreach (XElement pcElement in shifter.Node.Elements("PathCond"))
                    {
                        PathCondition pc = new PathCondition();
                        pc.Transfer(new XMLShifter(pcElement, true));
                        PathConditions.Add(pc);
                    }

                    PointConditions = new List<PointCondition>();
                    foreach (XElement pcElement in shifter.Node.Elements("PointCond"))
                    {
                        PointCondition pc = new PointCondition();
                        pc.Transfer(new XMLShifter(pcElement, true));
                        PointConditions.Add(pc);
                    }
                }
                else
                {
                    foreach (PathCondition pc in PathConditions)
                    {
                        XElement pcElement = new XElement("PathCond");
                        pc.Transfer(new XMLShifter(pcElement, false));
                        shifter.Node.Add(pcElement);
                    }

                    foreach (PointCondition pc in PointConditions)
                    {
                        XElement pcElement = new XElement("PointCond");
                        pc.Transfer(new XMLShifter(pcElement, false));
                        shifter.Node.Add(pcElement);
                    }
                }
            }
        }


        //
        // class:       PathCondition
        // purpose:     Represents Path condition which is nothing else but parameters configuration for a given material, that is
        //              possible now to export/import
        // description:
        /// <summary>
        /// Class that implements a PathCondition for export/import
        /// </summary>
        private class PathCondition
        {
            public int Id;
            public string Name;
            public ECut Type;
            public string LayerName;
            public double MinArea, KerfWidth, Speed, NozzleDistance, GasPressure, AppLength, AppRadius,
                AppAngle = 90, WithdrawalLength, WithdrawalRadius, WithdrawalAngle;
            public EPierce PierceType;
            public double MinDistFromPierceToPolyline, MinDistFromAppBaseToCorner, MinRoudingRadius, IdealRoundingRadius,
                MinLoopingRadius, IdealLoopingRadius;
            public float[] UVal;



            /// <summary>
            /// Prepares destributable instance from regular page condition instance 
            /// </summary>
            /// <param name="lc">Source condition instance</param>
            /// <returns>Path condition instance</returns>
            public static PathCondition From(LaserCondition lc)
            {
                // The condition's own settings are wrapped with its owner page, presumably so
                // values not set on the condition resolve from the page.
                LaserCAMSettings lSet = new LaserCAMSettings(new SheafHolder("", lc.SHDict, lc.Owner));
                PathCondition res = new PathCondition()
                {
                    GasPressure = lc.GasPressure,
                    LayerName = lc.Layer,
                    Id = lc.Id,
                    Name = lc.Name,
                    NozzleDistance = lc.NozzleDistance,
                    Speed = lc.Speed,
                    Type = (ECut)lc.LaserOp,
                    UVal = lc.UVal?.ToArray()
                };

                // Approach, withdrawal, pierce and corner settings are only taken for Cut
                // conditions; for other types they keep their defaults, for example AppAngle stays
                // 90, yet all of them are still written to the file.
                if (res.Type == ECut.Cut)
                {
                    res.AppAngle = lSet.AppAngle;
                    res.AppLength = lSet.AppLength;
                    res.AppRadius = lSet.AppRadius;
                    res.MinArea = lc.GeomSize;
                    res.MinDistFromAppBaseToCorner = lSet.MinDistFromAppBaseToCorner;
                    // Corner ranges are split into minimum and ideal values, the ideal being the
                    // range maximum; Create joins them back into DRange.
                    res.IdealLoopingRadius = lSet.CornerLoopingRadius.Max;
                    res.IdealRoundingRadius = lSet.CornerRoundingRadius.Max;
                    res.KerfWidth = lc.KerfWidth;
                    res.MinDistFromPierceToPolyline = lSet.NoPierceZone;
                    res.MinLoopingRadius = lSet.CornerLoopingRadius.Min;
                    res.MinRoudingRadius = lSet.CornerRoundingRadius.Min;
                    res.PierceType = lSet.Pierce;
                    res.WithdrawalAngle = lSet.EscAngle;
                    res.WithdrawalLength = lSet.EscLength;
                    res.WithdrawalRadius = lSet.EscRadius;
                }

                return res;
            }


            /// <summary>
            /// Creates page condition instance from regular page instance 
            /// </summary>
            /// <param name="owner">Page</param>
            /// <returns>Page condition instance</returns>
            public LaserCondition Create(LaserDBPage owner)
            {
                LaserCondition lc = new LaserCondition()
                {
                    Id = this.Id,
                    Name = this.Name,
                    Kind = LaserCondition.EKind.Path,
                    Layer = LayerName,
                    Owner = owner,
                    GeomSize = Type == ECut.Cut ? (float)MinArea : 0,
                    LaserOp = (short)Type,
                    Val = new float[] { Type == ECut.Cut ? (float)KerfWidth : 0, (float)Speed, (float)NozzleDistance, (float)GasPressure },
                    UVal = UVal?.ToArray()
                };

                // Only Cut conditions get the SHDict; for any other type the dictionary keeps
                // whatever LaserCondition sets by default.
                if (Type == ECut.Cut)
                    lc.SHDict = new Dictionary<SH, object>()
                {
                    { SH.PROC_L, (float)AppLength },
                    { SH.PROC_A2, (float)AppAngle },
                    { SH.PROC_R3, (float)AppRadius },
                    { SH.PROC_L4, (float)WithdrawalLength },
                    { SH.PROC_A3, (float)WithdrawalAngle },
                    { SH.PROC_R4, (float)WithdrawalRadius },
                    { SH.PROC_PierceType4Ctrl, PierceType },
                    { SH.PROC_DistFromPiercePoint, (float)MinDistFromPierceToPolyline },
                    { SH.PROC_CornerBaseDist, (float)MinDistFromAppBaseToCorner },
                    { SH.PROC_InnerCornerRadius, new DRange(MinRoudingRadius, IdealRoundingRadius) },
                    { SH.PROC_OuterCornerRadius, new DRange(MinLoopingRadius, IdealLoopingRadius) },
                };

                return lc;
            }

            
            public void Transfer(XMLShifter shifter)
            {
                // Path condition ids must lie in 1..1000 and point condition ids in 1001..2000,
                // which keeps the two kinds from colliding once both lists are merged into one
                // Conds collection.
                shifter.TransferInt(nameof(Id), 1, 1000, ref Id);

                shifter.TransferEnum(nameof(Type), ref Type).
                    TransferString(nameof(Name), ref Name);

                shifter.TransferString(nameof(LayerName), ref LayerName).
                    TransferDouble(nameof(MinArea), 0, double.MaxValue, ref MinArea);

                shifter.TransferDouble(nameof(KerfWidth), 0, 99, ref KerfWidth).
                    TransferDouble(nameof(Speed), 0, double.MaxValue, ref Speed);

                shifter.TransferDouble(nameof(NozzleDistance), ref NozzleDistance).
                    TransferDouble(nameof(GasPressure), ref GasPressure);

                shifter.TransferDouble(nameof(AppLength), 0, double.MaxValue, ref AppLength).
                    TransferDouble(nameof(AppRadius), 0, double.MaxValue, ref AppRadius);

                shifter.TransferDouble(nameof(AppAngle), 0, 180, ref AppAngle).
                    TransferDouble(nameof(WithdrawalLength), 0, double.MaxValue, ref WithdrawalLength);

                shifter.TransferDouble(nameof(WithdrawalRadius), 0, double.MaxValue, ref WithdrawalRadius).
                    TransferDouble(nameof(WithdrawalAngle), 0, 180, ref WithdrawalAngle);

                shifter.TransferDouble(nameof(MinDistFromPierceToPolyline), 0, double.MaxValue, ref MinDistFromPierceToPolyline).
                    TransferDouble(nameof(MinDistFromAppBaseToCorner), 0, double.MaxValue, ref MinDistFromAppBaseToCorner);

                shifter.TransferDouble(nameof(MinRoudingRadius), 0, 99, ref MinRoudingRadius).
                    TransferDouble(nameof(IdealRoundingRadius), 0, 99, ref IdealRoundingRadius);

                shifter.TransferDouble(nameof(MinLoopingRadius), 0, 99, ref MinLoopingRadius).
                    TransferDouble(nameof(IdealLoopingRadius), 0, 99, ref IdealLoopingRadius);

                // UValues is optional: the only attribute whose absence is accepted on import.
                shifter.TransferEnum(nameof(PierceType), ref PierceType).
                    TransferFloatArray("UValues", ref UVal, true);
            }
        }



        //
        // class:       PointCondition
        // purpose:     Represents Point condition which is nothing else but parameters configuration for a given material, that is
        //              possible now to export/import
        // description:
        /// <summary>
        /// Class that implements a PointCondition for export/import
        /// </summary>
        private class PointCondition
        {
            public int Id;
            public string Name;
            public EPierce Type;
            /// <summary>
            /// These defaults only survive when a condition is built without reading; import
            /// requires both attributes, so missing ones raise Missing instead of using 10 and
            /// 0.05.
            /// </summary>
            public double GasPressure = 10, OpTime = 0.05;
            public float[] UVal;


            /// <summary>
            /// Creates destributable instance from regular page condition
            /// </summary>
            /// <param name="lc">Source condition instance</param>
            /// <returns>Point condition instance</returns>
            public static PointCondition From(LaserCondition lc)
            {
                PointCondition res = new PointCondition()
                {
                    Id = lc.Id,
                    Name = lc.Name,
                    GasPressure = lc.GasPressure,
                    OpTime = lc.PierceTime,
                    Type = (EPierce)lc.LaserOp,
                    UVal = lc.UVal?.ToArray()
                };
                return res;
            }



            /// <summary>
            /// Creates page condition from regular condition instance
            /// </summary>
            /// <param name="owner">Page</param>
            /// <returns>Path condition instance</returns>
            public LaserCondition Create(LaserDBPage owner)
            {
                LaserCondition lc = new LaserCondition()
                {
                    Id = this.Id,
                    Name = this.Name,
                    Kind = LaserCondition.EKind.Point,
                    Owner = owner,
                    LaserOp = (short)Type,
                    Val = new float[] { (float)GasPressure, (float)OpTime },
                    UVal = UVal?.ToArray()
                };
                return lc;
            }


            public void Transfer(XMLShifter shifter)
            {
                // Point ids use the range 1001..2000, just above the path range, so ids stay
                // unique on the page after import.
                shifter.TransferInt(nameof(Id), 1001, 2000, ref Id);

                shifter.TransferString(nameof(Name), ref Name).
                    TransferEnum("PierceType", ref Type);
                
                shifter.TransferDouble(nameof(GasPressure), ref GasPressure).
                    TransferDouble("PierceTime", 0, double.MaxValue, ref OpTime);

                shifter.TransferFloatArray("UValues", ref UVal, true);
            }
        }



        //
        // class:       XMLShifter
        // description:
        /// <summary>
        /// Class that encapsulates the process of XML setting / reading using a single method. As such, XMLShifter should
        /// be constructed with a node and a flag whether we are reading or writing.
        /// 
        /// XMLShifter instance should be constructed and then all transferring methods should be invoked one by one.
        /// 
        /// Each transferring method returns this instance. When reading, an XMLAttributeException is thrown if an 
        /// attribute is missing, cannot be parsed or is out of range.
        /// </summary>
        /// <param name="Node">The node we are going to get from/set to</param>
        /// <param name="Reading">True, if we are reading / false if we are writing</param>
        private record XMLShifter(XElement Node, bool Reading)
        {
            /// <summary>
            /// Function that handles bool attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <returns>This object</returns>
            public XMLShifter TransferBool(string attName, ref bool value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, value));
                return this;
            }


            /// <summary>
            /// Function that handles int attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <returns>This object</returns>
            public XMLShifter TransferInt(string attName, ref int value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, value));
                return this;
            }



            /// <summary>
            /// Function that handles int attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <param name="min">parameters minimal value</param>
            /// <param name="max">parameters maximal value</param>
            /// <returns>This object</returns>
            public XMLShifter TransferInt(string attName, int min, int max, ref int value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, value));
                // The range check runs only after reading; on write the value is emitted
                // unchecked, so an out-of-range value in the database still exports and only fails
                // when the file is imported again.
                if (Reading && !value.Between(min, max))
                    throw new XMLAttributeException(Node.Name.LocalName, attName, XMLAttributeException.ErrorTypes.OutOfRange);
                return this;
            }


            /// <summary>
            /// Function that handles double attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <returns>This object</returns>
            public XMLShifter TransferDouble(string attName, ref double value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, Math.Round(value,5)));
                return this;
            }



            /// <summary>
            /// Function that handles double attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <param name="min">parameters minimal value</param>
            /// <param name="max">parameters maximal value</param>
            /// <returns>This object</returns>
            public XMLShifter TransferDouble(string attName, double min, double max, ref double value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, Math.Round(value, 5)));
                // Same rule as the int overload: a bound violation is detected only on import.
                // Bounds are inclusive as far as Between is concerned, so a Thickness of exactly
                // 99 passes.
                if (Reading && !value.Between(min, max))
                    throw new XMLAttributeException(Node.Name.LocalName, attName, XMLAttributeException.ErrorTypes.OutOfRange);
                return this;
            }


            /// <summary>
            /// Function that handles string attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <returns>This object</returns>
            public XMLShifter TransferString(string attName, ref string value)
            {
                if (Reading)
                    Set(Node, attName, ref value);
                else
                    Node.Add(new XAttribute(attName, value!=null ? value : ""));
                return this;
            }

            // Enum.TryParse(Type, string, bool, out object) is not in net48.
            private static bool EnumTryParse(Type type, string s, bool ignoreCase, out object res)
            {
                try { res = Enum.Parse(type, s, ignoreCase); return true; }
                catch (ArgumentException) { res = null; return false; }
                catch (OverflowException) { res = null; return false; }
            }

            /// <summary>
            /// Function that handles enum attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <returns>This object</returns>
            public XMLShifter TransferEnum<T>(string attName, ref T value) where T : Enum
            {
                if (Reading)
                {
                    XAttribute attribute = Node.Attribute(attName);
                    if (attribute != null)
                    {
                        // Parsing ignores case, so "cut" and "Cut" both map to the same member.
                        // Enum.TryParse also accepts numeric text, so a number outside the
                        // declared members can still be read.
                        if (!EnumTryParse(typeof(T), attribute.Value, true, out object res))
                            throw new XMLAttributeException(Node.Name.LocalName, attName, XMLAttributeException.ErrorTypes.Invalid);
                        value = (T)res;
                    }
                    else
                        throw new XMLAttributeException(Node.Name.LocalName, attName, XMLAttributeException.ErrorTypes.Missing);
                }
                else
                    Node.Add(new XAttribute(attName, value.ToString()));
                return this;
            }



            /// <summary>
            /// Function that handles string attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <param name="iSetAsNullIfEmptyOrWhiteSpace">True if a white/empty string should be converted into null</param>
            /// <returns>This object</returns>
            public XMLShifter TransferString(string attName, ref string value, bool iSetAsNullIfEmptyOrWhiteSpace)
            {
                if (Reading)
                {
                    Set(Node, attName, ref value);
                    // Whitespace-only text becomes null only when the flag is set; otherwise it is
                    // kept as read.
                    if (iSetAsNullIfEmptyOrWhiteSpace && value != null && String.IsNullOrWhiteSpace(value))
                        value = null;
                }
                else
                    Node.Add(new XAttribute(attName, value != null ? value : ""));
                return this;
            }


            /// <summary>
            /// Function that handles float[] attributes
            /// </summary>
            /// <param name="attName">Attribute name</param>
            /// <param name="value">What to write/read</param>
            /// <param name="iSetAsNullIfEmpty">True if an empty string should be converted into null</param>
            /// <returns>This object</returns>
            public XMLShifter TransferFloatArray(string attName, ref float[] value, bool iSetAsNullIfEmpty)
            {
                if (Reading)
                {
                    string[] str = Node.Attribute(attName)?.Value.SplitCSV(',');
                    if (str != null)
                    {
                        value = new float[str.Length];
                        for (int i = 0; i < value.Length; i++)
                            BA.TryParse(str[i], out value[i]);
                        // Returning here skips the null assignment below; that assignment only
                        // runs when the attribute is absent.
                        return this;
                    }
                    if (iSetAsNullIfEmpty)
                        value = null;
                }
                else if (!value.IsBlank())
                    Node.Add(new XAttribute(attName, value.Select(a => a.Round(7)).ToCSV(",", "'")));
                return this;
            }
        }


        //
        // class:       XMLAttributeException
        // description:
        /// <summary>
        /// Exception thrown when an XML attribute is missing, invalid or out of range
        /// </summary>
        private class XMLAttributeException : Exception
        {
            public enum ErrorTypes
            {
                Missing,
                Invalid,
                OutOfRange
            }

            public ErrorTypes ErrorType { get; private set; }
            public string AttributeName { get; private set; }
            public string NodeName { get; private set; }

            /// <summary>
            /// The message is built from the enum name, for example "Attribute Id on node PathCond
            /// is OutOfRange".
            /// </summary>
            public XMLAttributeException(string nodeName, string attributeName, ErrorTypes type) : 
                base($"Attribute {attributeName} on node {nodeName} is {type.ToString()}")
            {
                ErrorType = type;
                AttributeName = attributeName;
                NodeName = nodeName;
            }
        }




        /// <summary>
        /// Creates LaserDBBook object from the xml file
        /// </summary>
        /// <param name="xmlFile">File to be loaded</param>
        /// <param name="macId">Machine identifier</param>
        /// <param name="current">Current book whose ids are synchronized, may be null</param>
        /// <returns>LaserDBBOok object</returns>
        public static LaserDBBook FromXML(string xmlFile, string macId, LaserDBBook current)
        {
            Book b = LoadXML(xmlFile);
            LaserDBBook res = b.Create(macId);
            // SynchIds runs only when an existing book is supplied, and it runs before
            // CascadeUpSettings so the cascaded settings see the final ids.
            if (current != null)
                res.SynchIds(current);
            ValdanoLTTService.CascadeUpSettings(res);
            return res;
        }



        /// <summary>
        /// Creates xml element which coud be saved to xml file from the LaserDBBook instance
        /// </summary>
        /// <param name="book"></param>
        /// <returns>Xml node filled with attributes and elements</returns>
        public static XElement ToXML(LaserDBBook book)
        {
            Book b = Book.From(book);
            return b.ToXML();
        }


        /// <summary>
        /// Creates book from an Xml file
        /// </summary>
        /// <param name="xmlFile"></param>
        /// <returns></returns>
        private static Book LoadXML(string xmlFile)
        {
            Book res = new Book();
            // XElement.Load throws on a missing file or malformed XML; those exceptions pass
            // through unchanged instead of being reported as XMLAttributeException.
            XElement root = XElement.Load(xmlFile);

            // Only direct Page children of the root are read; an empty root produces a book with
            // no pages.
            foreach (XElement pageElement in root.Elements("Page"))
            {
                Page page = new Page();
                page.Transfer(new XMLShifter(pageElement, true));
                res.Pages.Add(page);
            }

            return res;
        }

        /// <summary>
        /// All Set overloads require the attribute to exist: absence raises Missing and an
        /// unparsable value raises Invalid, so every field in the exchange format is mandatory.
        /// </summary>
        private static void Set(this XElement node, string attrName, ref bool b)
        {
            XAttribute attribute = node.Attribute(attrName);
            if (attribute != null)
            {
                if (!Boolean.TryParse(attribute.Value, out b))
                {
                    // Anything Boolean.TryParse rejects gets a second chance as yes or no,
                    // compared after trimming and lower-casing, so "Yes " reads as true; any other
                    // text is reported as Invalid.
                    var temp = attribute.Value.Trim().ToLower() switch
                    {
                        "yes" => true,
                        "no" => false,
                        _ => throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Invalid),
                    };
                    b = temp;
                }
            }
            else
                throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Missing);
        }

        private static void Set(this XElement node, string attrName, ref int n)
        {
            XAttribute attribute = node.Attribute(attrName);
            if (attribute != null)
            {
                if (!int.TryParse(attribute.Value, out n))
                    throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Invalid);
            }
            else
                throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Missing);
        }

        private static void Set(this XElement node, string attrName, ref double f)
        {
            XAttribute attribute = node.Attribute(attrName);
            if (attribute != null)
            {
                if (!BA.TryParse(attribute.Value, out f))
                    throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Invalid);
            }
            else
                throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Missing);
        }

        private static void Set(this XElement node, string attrName, ref string s)
        {
            XAttribute attribute = node.Attribute(attrName);
            if (attribute != null)
            {
                // Strings are taken verbatim with no trimming; an empty attribute reads as an
                // empty string, not null.
                s = attribute.Value;
            }
            else
                throw new XMLAttributeException(node.Name.LocalName, attrName, XMLAttributeException.ErrorTypes.Missing);
        }
    }
}
