namespace Solnetix {
    using System;
    using System.Collections.Generic;
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    
    public partial class Form1 {
        
        /// <summary>
        /// Nests the parts of the input INI on the sheets of its first material in MetaCAM. Each layout gets the
        /// program number (SetNestInfo), is sequenced, has its NC code written to the output directory as
        /// Basename + layout number + ".nc" (the bus-bar program 1.txt when IsBusBar is set) and is saved beside it
        /// as ".lyt". The output INI gets [Header] LayoutCount, a [Layout N] section per layout and each part's
        /// nested quantity; parts nested fewer times than their Min Quantity give a warning.
        /// </summary>
        private void DoNesting()
        {
            InitializeGlobalVariables();
            MapMaterials();
            specMaterial = Setting.ReadINI("Material 1", "Name", gszInput, "");
            specThickness = Conversion.Val(Setting.ReadINI("Material 1", "Thickness", gszInput, "")) * gfToMM;
            string[] sheetSize = Setting.ReadINI("Material 1", "Size", gszInput, "0,0").Split(',');
            PartMarginStr = Setting.ReadINI("Material 1", "Margins", gszInput, "0,0");
            PartMarginArr = PartMarginStr.Split(',');
            PartMarginLRVar = Conversion.Val(PartMarginArr[0]) * gfToMM;
            PartMarginTBVar = Conversion.Val(PartMarginArr[PartMarginArr.Length - 1]) * gfToMM;

            job = NewLateBinding.LateGet(gMCAM, null, "NewNestJob", new object[] { NestDateInfo }, null, null, null);
            NewLateBinding.LateCall(job, null, "SetSheet", new object[] { specMaterial, specThickness, Conversion.Val(sheetSize[0]) * gfToMM, Conversion.Val(sheetSize[sheetSize.Length - 1]) * gfToMM, cMaxSheets, PartMarginLRVar, PartMarginTBVar }, null, null, null, true);

            // DXF geometry is imported, tooled and saved as a part file first.
            var partFiles = new string[cParts + 1];
            for (iPartIndex = 1; iPartIndex <= cParts; iPartIndex++) {
                section = "Part" + Conversion.Str(iPartIndex);
                Geometry = Setting.ReadINI(section, "Geometry", gszInput, "");
                if (Strings.StrComp(System.IO.Path.GetExtension(Geometry), ".dxf", CompareMethod.Text) == 0) {
                    new MetaCAMNesting().MetaAutoTooler(Geometry, MachineTypeVar, specMaterial, specThickness / 25.4);
                    Geometry = "C:\\MCAMDATA\\Parts\\" + System.IO.Path.GetFileNameWithoutExtension(Geometry) + ".pdg";
                }
                partFiles[iPartIndex] = Geometry;
                pdgParams.pdgPath = Geometry;
                pdgParams.Qty = (int)Math.Round(Conversion.Val(Setting.ReadINI(section, "Max Quantity", gszInput, "0")));
                pdgParams.bGap = Conversion.Val(Setting.ReadINI(section, "Bridge Width", gszInput, "0")) * gfToMM;
                pdgParams.Priority = (int)Math.Round(Conversion.Val(Setting.ReadINI(section, "Priority", gszInput, "0")));
                pdgParams.Filler = (int)Math.Round(Conversion.Val(Setting.ReadINI(section, "Filler", gszInput, "0")));
                pdgParams.Rot = 90;
                Quantity = (int)Math.Round(Conversion.Val(Setting.ReadINI(section, "Min Quantity", gszInput, "0")));
                NewLateBinding.LateCall(job, null, "AddPart", new object[] { pdgParams.pdgPath, Quantity, pdgParams.Qty, pdgParams.bGap, pdgParams.Rot, pdgParams.Priority, pdgParams.Filler }, null, null, null, true);
            }

            cLay = Conversions.ToInteger(NewLateBinding.LateGet(job, null, "DoNesting", new object[] { CurrentAlgorithm }, null, null, null));
            Setting.WriteINI("Header", "LayoutCount", Conversions.ToString(cLay));
            if (cLay == 0) {
                Setting.WriteAnError(102, "No part could be nested on the sheet");
                return;
            }

            var nested = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int n = 1; n <= cLay; n++) {
                object lyt = NewLateBinding.LateGet(job, null, "GetLayout", new object[] { n - 1 }, null, null, null);
                SetNestInfo(ref lyt);
                NewLateBinding.LateCall(lyt, null, "DoSequencing", new object[] { 0 }, null, null, null, true);
                if (IsBusBar != 0) {
                    codeFile = outDir + "1.txt";
                    var busBar = new IxdalinBusBarNC();
                    busBar.NCPath = System.IO.Path.GetDirectoryName(codeFile);
                    busBar.HalfShearWidth = Conversion.Val(Setting.ReadINI("Options", "IxdalinBusShearWidth", AutoSetPath, "0")) / 2;
                    busBar.MakeIxdalinBusCode(ref gMCAM, ref lyt);
                }
                else {
                    codeFile = outDir + basename + Conversions.ToString(n) + ".nc";
                    NewLateBinding.LateCall(lyt, null, "GenerateCode", new object[] { codeFile }, null, null, null, true);
                }
                NewLateBinding.LateCall(lyt, null, "SaveAs", new object[] { outDir + basename + Conversions.ToString(n) + ".lyt", 0 }, null, null, null, true);

                section = "Layout" + Conversion.Str(n);
                Setting.WriteINI(section, "CodeFile", codeFile);
                Setting.WriteINI(section, "LayoutFile", outDir + basename + Conversions.ToString(n) + ".lyt");
                cUnique = Conversions.ToInteger(NewLateBinding.LateGet(lyt, null, "GetUniquePartCount", new object[0], null, null, null));
                for (int u = 0; u < cUnique; u++) {
                    PartNameStr = Conversions.ToString(NewLateBinding.LateGet(lyt, null, "GetUniquePartStringProp", new object[] { u, 2 }, null, null, null));
                    cPartCopies = Conversions.ToInteger(NewLateBinding.LateGet(lyt, null, "GetUniquePartNumericProp", new object[] { u, 1 }, null, null, null));
                    Setting.WriteINI(section, "Part" + Conversion.Str(u + 1), System.IO.Path.GetFileNameWithoutExtension(PartNameStr) + "," + Conversions.ToString(cPartCopies));
                    nested.TryGetValue(PartNameStr, out k);
                    nested[PartNameStr] = k + cPartCopies;
                }
            }

            for (iPartIndex = 1; iPartIndex <= cParts; iPartIndex++) {
                section = "Part" + Conversion.Str(iPartIndex);
                nested.TryGetValue(partFiles[iPartIndex], out cCopies);
                Setting.WriteINI(section, "Nested Quantity", Conversions.ToString(cCopies));
                if (cCopies < (int)Math.Round(Conversion.Val(Setting.ReadINI(section, "Min Quantity", gszInput, "0")))) {
                    Setting.WriteAWarning(103, "Part " + partFiles[iPartIndex] + " nested " + Conversions.ToString(cCopies) + " times, less than its minimum quantity");
                }
            }
        }
    }
}
