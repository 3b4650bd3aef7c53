/*
 * Builds an XML job description for a press brake controller from a part's bend plan, machine
 * settings and tool setup. The constructor wraps the part's bend and info data and reads the
 * output unit setting. Generate opens a root "job" element on the shared document D, writes the
 * header and material, then calls OutBendInfo, OutSetupInfo and OutMachineConfig in that order,
 * each adding children to the block that is open. Lengths pass through ToUnit, which scales and
 * rounds them for the chosen unit. In each step, tool_set_id is the 1-based position of a cluster
 * in mSetup.Clusters, the same numbering OutSetupInfo uses for its tool_set ids.
 */
using System.Linq;
using Flux.Hex;

namespace Flux.API
{
    class AccurpressWriter
    {
        private readonly BendTech mTech;
        private readonly PartInfo mInfo;
        private readonly BendMachine mMC;
        private readonly BendSetup mSetup;
        /// <summary>
        /// Equals 1/25.4 when mUnit is 1, converting millimetres to inches, and 1 otherwise; every
        /// length written goes through ToUnit with this factor.
        /// </summary>
        private readonly double
            mUnitScale;
        /// <summary>
        /// Read from the machine's "AccurNCUnit" extra setting; the value 1 selects inch output
        /// with three decimals, and any other value keeps the values unscaled with two decimals.
        /// </summary>
        private readonly int
            mUnit;

        /// <summary>
        /// A single document is shared by all writer methods; each using XBlock opens an element
        /// that closes when the block is disposed, so the nesting of using blocks is the nesting of
        /// the XML.
        /// </summary>
        private readonly XDoc D = XDoc.Make();

        public AccurpressWriter(Flux.Part part)
        {
            mTech = BendTech.Wrap(part.BendTech);
            mInfo = PartInfo.Wrap(part.Info);
            mMC = mTech.Machine;
            mSetup = mTech.Setup;
            mUnit = mMC.Extra.SafeGet("AccurNCUnit").ToInt();
            // Example: with mUnit 1, a 100 mm length becomes 100 × 0.0393700787 = 3.93700787,
            // which ToUnit rounds to 3.937.
            mUnitScale = mUnit == 1 ? 0.03937007874015748 : 1;
        }

        public string Generate()
        {
            using (new XBlock(D, "job"))
            {
                Elem("job_name", mInfo.Name);
                Elem("finger_name", mMC.Extra.SafeGet("FingerName"));
                // The flag is inverted relative to mUnit: 0 is written for inch output (mUnit 1)
                // and 1 for every other setting.
                Elem("unit", mUnit == 1 ? 0 : 1);
                using (new XBlock(D, "material"))
                {
                    // Looks the material up in the machine's material map, passing the material
                    // name as the second argument, so an unmapped material is written as its own
                    // name.
                    Elem("id", mMC.MaterialMap.SafeGet(mTech.Material, mTech.Material));
                    Elem("gauge", ToUnit(mInfo.Thickness));
                }
                // Writes an empty laser_checks element whose only content is the attribute
                // quantity="0".
                Elem("laser_checks", "quantity", 0);
                OutBendInfo();
                OutSetupInfo();
                OutMachineConfig();
            }
            // Prefixes the serialized document with an XML declaration and uses CRLF line endings
            // around it.
            return $"<?xml version=\"1.0\" ?>\r\n{D}\r\n";
        }

        /// <summary>
        /// Writes one step per bend op, with ids from 1, holding angle, ram depth, back gauge axes,
        /// tool set and optional rendered images.
        /// </summary>
        void OutBendInfo()
        {
            // On a vision-controller machine the op's internal angle is written unchanged and
            // tonnage is left blank; otherwise the angle is written as 180 minus it (135 becomes
            // 45) and tonnage comes from the machine settings.
            bool isAccuECMachine = mMC.Extra.SafeGet("VisionController").ToInt() == 1;

            double yTopPositionMax = mMC.Extra.SafeGet("YTopPositionMax").ToDouble();
            // A zero or missing maximum falls back to the machine's open height as the upper clamp
            // for the ram top position.
            if (yTopPositionMax.EQ(0)) yTopPositionMax = mMC.OpenHeight;

            double yTopGap = mMC.Extra.SafeGet("YTopGap").ToDouble();

            double rAxisAdjust = mMC.Extra.SafeGet("RAxisOriginAdjust").ToDouble();

            int numberOfOps = mTech.Ops.Length;
            using (new XBlock(D, "steps", "quantity", numberOfOps))
            {
                for (int i = 0; i < numberOfOps; i++)
                {
                    BendOp op = mTech.Ops[i];

                    using (new XBlock(D, "step", "id", i + 1))
                    {
                        Elem("bend_mode", 1);
                        Elem("bend_angle", isAccuECMachine ? op.IntAngle : 180 - op.IntAngle);

                        // Example: die height 100, gap 5 and depth 20 give 125; with a maximum of
                        // 120 the clamp writes 120, and a negative sum would be written as 0.
                        double yTop = op.DieHeight + yTopGap + op.YDepthInMachine;
                        yTop = yTop.Clamp(0, yTopPositionMax);
                        Elem("y_top_position", ToUnit(yTop));

                        Elems("y1_bend_position", 0.0, "y2_bend_position", 0.0);
                        Elem("tonnage", isAccuECMachine ? "" : mMC.Extra.SafeGet("Tonnage"));

                        // Each op's BGData is indexed for every back gauge of the machine, so it
                        // must hold at least BGCount entries; position X goes to the z axis, Y to
                        // the x axis, and Z plus the R origin adjustment to the r axis.
                        int bgcount = mTech.Machine.BGCount;
                        for (int gaugeIndex = 0; gaugeIndex < bgcount; gaugeIndex++)
                        {
                            var datum = op.BGData[gaugeIndex];
                            Point3 x = datum.Position;
                            Elems(
                                $"z{gaugeIndex + 1}_position", ToUnit(x.X),
                                $"x{gaugeIndex + 1}_position", ToUnit(x.Y)
                            );

                            Elem(
                                $"r{gaugeIndex + 1}_position", ToUnit(x.Z + rAxisAdjust)
                            );
                        }

                        Elem("crowning_position", 0);

                        // Retract positions are written in a second pass so that all x retract
                        // elements come after crowning_position in the step, rather than between
                        // each gauge's axis positions.
                        for (int gaugeIndex = 0; gaugeIndex < bgcount; gaugeIndex++)
                        {
                            var datum = op.BGData[gaugeIndex];
                            Elem(
                                $"x{gaugeIndex + 1}_retract_position", ToUnit(datum.Retraction.Y)
                            );
                        }

                        // Slow return, bend speed and the two delays are written as fixed values;
                        // they are not read from the op or the machine.
                        Elems("y_slow_return", 0, "bend_speed", 10, "bg_delay", 0);
                        Elems("ram_delay", 0, "bend_length", ToUnit(op.BendLength));

                        // >-- Tool Info
                        int toolSetId = 0;
                        bool found = false;
                        // Only the op's first mount decides the tool set: the loop counts clusters
                        // until one contains a mount with the same Index. If none matches,
                        // toolSetId ends equal to the number of clusters.
                        var mount = op.Mounts[0];
                        foreach (var l in mSetup.Clusters)
                        {
                            toolSetId++;
                            found |= l.Any(mnt => mnt.Index == mount.Index);
                            if (found) break;
                        }

                        Elem("tool_set_id", toolSetId);
                        // --<

                        int defaultWith = 2 * 384, defualtHeight = 2 * 256;
                        // The dt namespace is declared on the images element; each image element
                        // below uses it to type its content as base64 binary.
                        using (new XBlock(D, "images"))
                        {
                            D.SetNamespace("dt", "urn:schemas-microsoft-com:datatypes");

                            // Image count defaults to 2, but is forced to 0 when the bend plan has
                            // NC pictures turned off, so then no image is rendered and only
                            // quantity="0" is written.
                            int imageCount = mMC.Extra.SafeGet("Images", "2").ToInt();
                            if (!mTech.NCPictures) imageCount = 0;

                            Attr("quantity", imageCount);
                            if (imageCount > 0)
                            {
                                // The image size is read only when images will be rendered, with
                                // 500 × 300 when the settings are missing.
                                defaultWith = mMC.Extra.SafeGet("ImageWidth", "500").ToInt();
                                defualtHeight = mMC.Extra.SafeGet("ImageHeight", "300").ToInt();
                            }

                            for (int i2 = 0; i2 < imageCount; i2++)
                            {
                                // Each image n reads its own camera settings from keys
                                // Image{n}Lie, Image{n}XRot, Image{n}ZRot and Image{n}Mask, with
                                // defaults 0, -60, 45 and "Default".
                                string key = $"Image{i2 + 1}Lie";
                                int rotCamY = mMC.Extra.SafeGet(key, "0").ToInt();

                                key = $"Image{i2 + 1}XRot";
                                int rotcamX = mMC.Extra.SafeGet(key, "-60").ToInt();
                                key = $"Image{i2 + 1}ZRot";
                                int rotcamZ = mMC.Extra.SafeGet(key, "45").ToInt();

                                key = $"Image{i2 + 1}Mask";
                                string viewmask = mMC.Extra.SafeGet(key, "Default");

                                BendTech.EView viewMaskAsEnum = GetViewMask(viewmask);
                                // The image is rendered at twice the output size and then resized
                                // down, so with defaults it is drawn at 1000 × 600 and stored at
                                // 500 × 300.
                                Figure fig = op.GetImage(2 * defaultWith, 2 * defualtHeight, rotCamY, Color32.White, rotcamX, rotcamZ, viewMaskAsEnum);
                                fig.Resize(defaultWith, defualtHeight);

                                using (new XBlock(D, "image"))
                                {
                                    Attr("id", i2 + 1);
                                    // The JPEG bytes are stored as base64 text in a CDATA section,
                                    // with the element typed bin.base64 through the dt namespace.
                                    D.SetNamespace("urn:schemas-microsoft-com:datatypes", "dt", "bin.base64");
                                    Attr("image-type", "jpeg");
                                    D.SetCData(System.Convert.ToBase64String(fig.ToBytes("jpeg")));
                                }
                            }
                        }
                    }   // step
                }   // ops
            }   // steps
        }

        /// <summary>
        /// Writes one tool_set per setup cluster, numbered from 1 in the same order that
        /// OutBendInfo uses to find a step's tool_set_id.
        /// </summary>
        void OutSetupInfo()
        {
            using (new XBlock(D, "tool_sets", "quantity", mSetup.Clusters.Count))
            {
                int toolSetId = 0;
                foreach (var cluster in mSetup.Clusters)
                {
                    toolSetId++;
                    using (new XBlock(D, "tool_set", "id", toolSetId))
                    {
                        bool hasExt = false;
                        bool hasHolder = false;

                        foreach (var mount in cluster)
                        {
                            var t = mount.Tool;
                            var kind = t.Kind;
                            // Tool kinds not covered by the switch keep the "punch" element name.
                            string accKind = "punch";

                            switch (kind)
                            {
                                case BTool.EKind.Punch: accKind = "punch"; break;
                                case BTool.EKind.PunchHolder: accKind = "ram_ext"; hasExt = true; break;
                                case BTool.EKind.Die: accKind = "die"; break;
                                case BTool.EKind.DieHolder: accKind = "holder"; hasHolder = true; break;
                            }

                            using (new XBlock(D, accKind))
                            {
                                // Only ram extensions and holders carry present="1"; a tool set
                                // with neither still gets them written as empty elements with
                                // present="0" after the loop.
                                if (accKind == "ram_ext" || accKind == "holder") Attr("present", 1);
                                Elem("id", t.Name);
                                // The AdjustPunchHeight setting reduces only punch heights; dies
                                // and holders are written at their full height.
                                double adjust = kind == BTool.EKind.Punch ? mMC.Extra.SafeGet("AdjustPunchHeight", "0.0").ToDouble() : 0.0;
                                Elems("height", ToUnit(t.Height - adjust), "length", ToUnit(mount.Length));
                                // The position written is XPosition minus half the mount length;
                                // for example, 500 and 200 give 400.
                                Elem("position", ToUnit(mount.XPosition - mount.Length / 2));
                                // The maximum load is multiplied by 0.101971621 (1/9.80665), so
                                // 980.665 becomes 100; it is not passed through ToUnit or rounded.
                                Elem("maximum_pressforce", t.MaxLoad * 0.101971621);
                            }
                        }

                        if (!hasExt)
                        {
                            Elem("ram_ext", "present", 0);
                        }
                        if (!hasHolder)
                        {
                            Elem("holder", "present", 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the machine description: model and open height, bed, ram with its Y axes,
        /// crowning, and the back gauge z, x and r axis sections.
        /// </summary>
        void OutMachineConfig()
        {
            using (new XBlock(D, "machine_configuration"))
            {
                Elems(
                    "machine_model", mMC.NCName,
                    "open_height", ToUnit(mMC.OpenHeight));

                using (new XBlock(D, "bed"))
                {
                    Elems(
                        "name", mMC.Extra.SafeGet("BedName"),
                        "length", ToUnit(mMC.TableLength));
                    Elem(
                        "width", ToUnit(mMC.Extra.SafeGet("BedWidth").ToDouble()));
                }

                using (new XBlock(D, "ram"))
                {
                    Elems(
                        "name", mMC.Extra.SafeGet("RamName"),
                        "length", ToUnit(mMC.TableLength));
                    Elem(
                        "width", ToUnit(mMC.Extra.SafeGet("RamWidth").ToDouble()));

                    // Without a configured ram travel, the allowed travel is the open height
                    // minus the clamp height and the highest die of this setup.
                    double toolHeight = mSetup.Mounts
                        .Where(a => a.Tool.Kind == BTool.EKind.Die)
                        .Max(b => b.Tool.Height);
                    double ramTravel = mMC.Extra.SafeGet("RamTravel").ToDouble();

                    // A positive configured RamTravel is used as is; otherwise travel is open
                    // height minus clamp height minus the tallest die, e.g. 400 - 100 - 120 = 180.
                    // The die height is computed in both cases.
                    double travel = ramTravel > 0
                        ? ramTravel
                        : mMC.OpenHeight - mMC.Extra.SafeGet("ActualClampHeight").ToDouble() - toolHeight;

                    Elem("ram_travel", ToUnit(travel));
                    using (new XBlock(D, "y_axis_section"))
                    {
                        Elem(
                            "bend_speed_max", ToUnit(mMC.Extra.SafeGet("MaxBendSpeed").ToDouble()));

                        // Exactly two y axis elements are always written; an axis is present only
                        // when its index is below YAxesCount, and the axes count as independent
                        // when there are more than one.
                        int axes = mMC.Extra.SafeGet("YAxesCount").ToInt();
                        Elem("independent", axes > 1 ? 1 : 0);

                        Elems(
                            "min_difference", ToUnit(mMC.Extra.SafeGet("YMinDifference").ToDouble()),
                            "max_difference", ToUnit(mMC.Extra.SafeGet("YMaxDifference").ToDouble()));

                        for (int i = 0; i < 2; i++)
                        {
                            using (new XBlock(D, $"y{i + 1}_axis", "present", i < axes ? 1 : 0))
                            {
                                Elems(
                                    "origin", "top_lower_toolsystem",
                                    "orientation", "to_ceiling");

                                double yMin = mMC.Extra.SafeGet($"Y{i + 1}MinValue").ToDouble();
                                // Each axis's maximum is its configured minimum plus the ram
                                // travel, so both Y axes share the same stroke length.
                                Elems(
                                    "min_value", ToUnit(yMin),
                                    "max_value", ToUnit(yMin + travel));
                            }   // y1,2
                        }
                    }   // y
                }   // ram

                // The CrownPresent setting is written as the present attribute exactly as stored,
                // without conversion to a number.
                using (new XBlock(D, "crowning", "present", mMC.Extra.SafeGet("CrownPresent")))
                {
                    Elem("min_value", ToUnit(mMC.Extra.SafeGet("CrownMin").ToDouble()));
                    Elem("max_value", ToUnit(mMC.Extra.SafeGet("CrownMax").ToDouble()));
                }

                using (new XBlock(D, "back_gauge"))
                {
                    int backGauges = mTech.Machine.BGCount;
                    using (new XBlock(D, "z_axis_section"))
                    {
                        Elem("z_min_dist_between",
                            ToUnit(mMC.Extra.SafeGet("ZMinDistBetween").ToDouble()));

                        // The same ZAxisPresent flag is applied to every z axis.
                        int zpres = mMC.Extra.SafeGet("ZAxisPresent").ToInt();
                        for (int bg = 0; bg < backGauges; bg++)
                        {
                            using (new XBlock(D, $"z{bg + 1}_axis", "present", zpres))
                            {
                                Elems(
                                    "origin", "left_side_lower_toolsystem",
                                    "orientation", "to_right");
                                // Each back gauge's stroke box supplies X bounds for its z axis
                                // here, Y bounds for the x axis and Z bounds for the r axis below.
                                Bound3 stroke = mMC.GetBGStroke(bg);
                                Elems(
                                    "min_value", ToUnit(stroke.XMin),
                                    "max_value", ToUnit(stroke.XMax));
                            }
                        }
                    }

                    using (new XBlock(D, "x_axis_section"))
                    {
                        Elem("independent", mMC.Extra.SafeGet("XAxisIndependent"));
                        Elems(
                            "min_difference", ToUnit(mMC.Extra.SafeGet("XAxisMinDifference").ToDouble()),
                            "max_difference", ToUnit(mMC.Extra.SafeGet("XAxisMaxDifference").ToDouble()));

                        for (int i = 0; i < backGauges; i++)
                        {
                            // Only the first x axis is marked present; later back gauges write
                            // their x axis bounds with present="0".
                            using (new XBlock(D, $"x{i + 1}_axis", "present", i == 0 ? 1 : 0))
                            {
                                Elems(
                                    "origin", "heart_of_die",
                                    "orientation", "to_back_of_pressbrake");

                                Bound3 stroke = mMC.GetBGStroke(i);
                                Elems(
                                    "min_value", ToUnit(stroke.YMin),
                                    "max_value", ToUnit(stroke.YMax));
                            }
                        }
                    }

                    using (new XBlock(D, "r_axis_section"))
                    {
                        // Because the difference is the constant 0, hasIndependentRAxis is always
                        // true, so every r axis is written as present and both differences are
                        // written as 0.
                        const double rAxisDifference = 0.0;
                        bool hasIndependentRAxis = rAxisDifference.EQ(0);
                        Elem("independent", hasIndependentRAxis ? 1 : 0);

                        // ApproximateZero turns the -0.0 produced by negating zero into 0 before
                        // it is written.
                        Elems(
                            "min_difference", ApproximateZero(ToUnit(-rAxisDifference)),
                            "max_difference", ApproximateZero(ToUnit(rAxisDifference))
                        );

                        for (int i = 0; i < backGauges; i++)
                        {
                            using (new XBlock(D, $"r{i + 1}_axis", "present", i == 0 || hasIndependentRAxis ? 1 : 0))
                            {
                                Elems(
                                    "origin", "top_lower_toolsystem",
                                    "orientation", "to_ceiling");

                                Bound3 stroke = mMC.GetBGStroke(i);
                                Elems(
                                    "min_value", ToUnit(stroke.ZMin),
                                    "max_value", ToUnit(stroke.ZMax));
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// "Default" alone returns the default view; any other value is split on commas, each part
        /// trimmed and compared in lower case, and known names are ORed onto Default. Unknown names
        /// are ignored, so "Floor, NoBG" gives Default | Floor | NoBG.
        /// </summary>
        private static BendTech.EView GetViewMask(string mask)
        {
            if (mask == "Default") return BendTech.EView.Default;
            string[] arr = mask.Split(',');
            BendTech.EView viewMask = BendTech.EView.Default;
            foreach (string viewPart in arr)
            {
                switch (viewPart.ToLower().Trim())
                {
                    case "machineframe":
                        viewMask |= BendTech.EView.MachineFrame;
                        break;
                    case "bgmechanism":
                        viewMask |= BendTech.EView.BGMechanism;
                        break;
                    case "punchram":
                        viewMask |= BendTech.EView.PunchRam;
                        break;
                    case "dierail":
                        viewMask |= BendTech.EView.DieRail;
                        break;
                    case "clamps":
                        viewMask |= BendTech.EView.Clamps;
                        break;
                    case "bendguard":
                        viewMask |= BendTech.EView.BendGuard;
                        break;
                    case "floor":
                        viewMask |= BendTech.EView.Floor;
                        break;
                    case "nobg":
                        viewMask |= BendTech.EView.NoBG;
                        break;
                    case "nopunch":
                        viewMask |= BendTech.EView.NoPunch;
                        break;
                    case "nodie":
                        viewMask |= BendTech.EView.NoDie;
                        break;
                    case "nopart":
                        viewMask |= BendTech.EView.NoPart;
                        break;
                }
            }
            return viewMask;
        }

        /// <summary>
        /// Writes one element holding the given value.
        /// </summary>
        void Elem(string key, object value) => D.PushPop(key, value);
        void Elems(string k1, object v1, string k2, object v2)
        {
            Elem(k1, v1);
            Elem(k2, v2);
        }
        void Elems(string k1, object v1, string k2, object v2, string k3, object v3)
        {
            Elem(k1, v1);
            Elem(k2, v2);
            Elem(k3, v3);
        }
        /// <summary>
        /// Writes an empty element that has only the given attribute.
        /// </summary>
        void Elem(string key, string attr, object value) => D.Push(key).Set(attr, value).Pop();
        /// <summary>
        /// Sets an attribute on the element that is currently open in D.
        /// </summary>
        void Attr(string attr, object value) => D.Set(attr, value);

        static double ApproximateZero(double f) => f.EQ(0) ? 0 : f;
        /// <summary>
        /// Scales by mUnitScale and rounds to three decimals for inch output or two otherwise; for
        /// example, 12.345 mm stays 12.35 when mUnit is not 1.
        /// </summary>
        double ToUnit(double f) => System.Math.Round(f * mUnitScale, mUnit == 1 ? 3 : 2);
    }
}
