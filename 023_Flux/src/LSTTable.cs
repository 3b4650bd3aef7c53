/*
 * Serializes record instances into text tables and parses such text back into dictionaries keyed
 * by column number. WriteTables reflects over a record type's public properties and takes each
 * one's column number and unit from its underscore-separated name. It writes one MM,AT header line
 * per column in column order, then one DA row per instance, wrapping long rows onto '* '
 * continuation lines. ReadTables walks the lines the other way: it collects column numbers from
 * the MM,AT lines in order, reads the row count from ZA,DA, then pairs each row's values with
 * those numbers by position. The nested records declare the table layouts, with the column numbers
 * and units carried in their property names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flux;

internal static class LSTTable
{
    /// <summary>
    /// Number of decimals ToStr formats doubles with before trailing zeros are trimmed.
    /// </summary>
    private const int Digits = 3;

    /// <summary>
    /// Row length limit: a DA row is broken before any value that would bring the current line to
    /// 70 characters or more.
    /// </summary>
    private const int MAXROWCHARS = 70;

    public static void WriteOneTable<T>(StringBuilder sb, T table)
    {
        // Wraps the single instance in a one-element collection, so the output is a complete table
        // with ZA,DA,1.
        WriteTables(sb, [table]);
    }

    public static void WriteTables<T>(StringBuilder sb, IList<T> tables)
    {
// An empty list writes nothing at all, not even the BEGIN_/ENDE_ frame.
if (tables.Count == 0) return;

        var type = typeof(T);
        sb.AppendLine($"BEGIN_{type.Name}");
        sb.AppendLine("C");

        // Only properties whose name carries a positive column number are written; a name without
        // an underscore gets column 0 and is skipped. Sorting by column number places properties
        // declared in a record body among the positional ones, whatever their declaration order.
        var props = type.GetProperties().Select(a => new Property(a)).Where(a => a.ColumnId > 0).OrderBy(a => a.ColumnId).ToArray();
        sb.AppendLine("ZA,MM," + props.Length);
        foreach (var prop in props)
        {
            // One header line per column: the number right-aligned to three characters, the quoted
            // name fitted to exactly 38 characters, the quoted unit and a type letter. ReadTables
            // relies on this splitting into 11 comma-separated fields with the number in the
            // fourth.
            sb.AppendLine($"MM,AT,1,{PadLeft(prop.ColumnId.ToString(), 3)},1,1,,{PadRight("'" + prop.Name.UnCamel() + "'", 38)},,'{prop.Unit}',{GetDataType(prop.Info.PropertyType)}");
        }

        sb.AppendLine("C");
        // The count written here is the number of instances, which ReadTables uses as its row
        // count.
        sb.AppendLine("ZA,DA," + tables.Count);
        foreach (var table in tables)
        {
            StringBuilder myBuilder = new StringBuilder(MAXROWCHARS);
            myBuilder.Append("DA");
            foreach (var prop in props)
            {
                // The separator is appended before the length check, so a flushed line always ends
                // with a comma; ReadTables uses that trailing comma to detect that the row
                // continues.
                myBuilder.Append(',');
                var str = GetData(table, prop.Info);
                // Example: with the line at 66 characters and a 4-character value, 66 + 4 = 70
                // reaches the limit, so the line is flushed and the value starts a '* ' line. A
                // single value longer than the limit still goes onto one line and exceeds it.
                if (myBuilder.Length + str.Length >= MAXROWCHARS) // if add these chars, the row will be longer than the maximum row length
                {
                    sb.AppendLine(myBuilder.ToString());
                    myBuilder.Clear();
                    myBuilder.Append("* ");
                }
                myBuilder.Append(str);
            }
            if (myBuilder.Length > 0)
                sb.AppendLine(myBuilder.ToString());
        }
        sb.AppendLine("C");
        sb.AppendLine("ENDE_" + type.Name);
    }


    /// <summary>
    /// Returns one dictionary per data row, with numeric values stored as double and all others as
    /// string. Column numbers come from every MM,AT line before ZA,DA, in order, and the j-th value
    /// of a row is paired with the j-th of them, so reading depends on the header order the writer
    /// produced.
    /// </summary>
    public static Dictionary<int, object>[] ReadTables(ReadOnlySpan<string> ncLines)
    {
        int tableCount = 0;
        int i = 0;
        var globalColIds = new List<int>();

        for (; i < ncLines.Length; i++)
        {
            string ncLine = ncLines[i];
            if (ncLine.StartsWith("MM,AT"))
            {
                // Parse the column ID and store it in the column list
                string[] parts = ncLine.Split(',');
                // A header line with fewer than 11 fields or a non-numeric fourth field still adds
                // column 0, which keeps later columns aligned with their value positions.
                if (parts.Length >= 11 && int.TryParse(parts[3].Trim(), out int columnId))
                {
                    globalColIds.Add(columnId);
                }
                else
                {
                    globalColIds.Add(0);
                }
            }
            else if (ncLine.StartsWith("ZA,DA"))
            {
                var words = ncLine.Split(',');
                // If the count does not parse, tableCount stays 0 and an empty array is returned.
                // i is advanced past the ZA,DA line before breaking, so the row scan starts on the
                // next line.
                int.TryParse(words[2], out tableCount);
                i++;
                break;
            }
        }

        // Entries stay null for rows that are never found.
        var tables = new Dictionary<int, object>[tableCount];

        // Buffer reused for every row; its values are copied into a fresh dictionary before the
        // next row clears it.
        var data = new List<object>(globalColIds.Count);
        for (int tableId = 0; tableId < tableCount; tableId++)
        {
            // Skips non-DA lines until the next row. Reaching ENDE_ stops without advancing i, so
            // this and every later tableId break on the same line and their entries remain null.
            while (i < ncLines.Length)
            {
                var ncLine = ncLines[i];
                if (ncLine.StartsWith("DA,"))
                {
                    string accum = ncLine;
                    // Continuation lines are appended while the line just read ends with a comma;
                    // each is trimmed and loses its leading '*', so 'DA,1,2,' followed by '* 3,4'
                    // becomes 'DA,1,2,3,4'.
                    while (ncLine.EndsWith(","))
                    {
                        ncLine = ncLines[++i].Trim();

                        // remove leading '* ' if exists
                        if (ncLine.StartsWith("*"))
                        {
                            var s = ncLine;
                            ncLine = s[1..s.Length].Trim();
                        }

                        accum += ncLine; // concatenate line without leading '* ' or '*'
                    }
                    data.Clear(); // Clear previous data

                    // Drops the three-character 'DA,' prefix.
                    var dataPart = accum[3..accum.Length];
                    ParseRow(dataPart, data);

                    var temp = new Dictionary<int, object>();
                    // Values beyond the known columns, and columns without a value, are dropped; a
                    // repeated column number keeps the later value.
                    for (int j = 0, maxCount = Math.Min(globalColIds.Count, data.Count); j < maxCount; j++)
                        temp[globalColIds[j]] = data[j];

                    tables[tableId] = temp;
                    // Moves past the row just consumed, or its last continuation line, so the next
                    // tableId starts searching after it.
                    i++;
                    break;
                }
                else if (ncLine.StartsWith("ENDE_"))
                {
                    break;
                }
                i++;
            }

            // A field that parses as a double under the invariant culture is stored as double, so
            // an int or bool column written as 1 reads back as 1.0; other fields are kept as the
            // strings SplitCSV returned.
            void ParseRow(string text, List<object> data)
            {
                var splits = text.SplitCSV();
                foreach (var str in splits)
                {
                    if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                        data.Add(d);
                    else
                        data.Add(str);
                }
            }
        }

        return tables;
    }

    /// <summary>
    /// Text for one cell: strings are wrapped in single quotes, bools become 1 or 0, int and short
    /// use their ToString. Any other property type is unboxed as double, so it must be double or
    /// the cast throws InvalidCastException.
    /// </summary>
    private static string GetData<T>(T table, PropertyInfo propInfo)
    {
        if (propInfo.PropertyType == typeof(string))
            return "'" + propInfo.GetValue(table).ToString() + "'";

        if (propInfo.PropertyType == typeof(bool))
            return (bool)propInfo.GetValue(table) ? "1" : "0";

        if (propInfo.PropertyType == typeof(int) || propInfo.PropertyType == typeof(short))
            return propInfo.GetValue(table).ToString();

        return ToStr((double)propInfo.GetValue(table));
    }

    private static string GetDataType(Type propType)
    {
        // Strings are marked T and every other type Z in the header's last field.
        if (propType == typeof(string)) return "T";
        return "Z";
    }

    private static string PadLeft(string str, int reqLen)
    {
        var len = str.Length;
        // Pads on the left up to reqLen; a longer string is returned unchanged, so a four-digit
        // column number widens its field.
        return len < reqLen ? new string(' ', reqLen - len) + str : str;
    }

    private static string PadRight(string str, int reqLen)
    {
        var len = str.Length;
        // Unlike PadLeft, a string longer than reqLen is cut to reqLen, so the header field is
        // always exactly that wide; a name cut this way loses its closing quote.
        return len < reqLen ? str + new string(' ', reqLen - len) : str[..reqLen];
    }
    /// <summary>
    /// Formats with Digits decimals, then trims trailing zeros and a dangling point: 12.5 gives
    /// 12.500 and then 12.5, and 3.0 gives 3.000, then 3., then 3. The point stops the zero
    /// trimming, so 100.0 ends as 100.
    /// </summary>
    private static string ToStr(double f) => f.ToString("F" + Digits, BA.InvariantFormat).TrimEnd('0').TrimEnd('.').Unminus();

    /// <summary>
    /// Splits a property name at underscores into display name, column number and unit:
    /// MaterialDensity_260_kgperdm3 gives MaterialDensity, 260 and kg/dm3.
    /// </summary>
    private class Property
    {
        public readonly PropertyInfo Info;
        public readonly string Name;
        public readonly short ColumnId;
        public readonly string Unit;


        public Property(PropertyInfo info)
        {
            Info = info;
            var nameColUnit = info.Name.Split('_');

            Name = nameColUnit[0];
            if (nameColUnit.Length > 1)
                ColumnId = short.Parse(nameColUnit[1]);
            // Without an explicit unit part, bool columns are labelled Bool and all others get an
            // empty unit.
            if (nameColUnit.Length > 2)
                Unit = nameColUnit[2].Replace("per", "/");
            else if (info.PropertyType == typeof(bool))
                Unit = "Bool";
            else Unit = "";
        }
    }

    /// <summary>
    /// Each record defines one table: its type name frames the output as BEGIN_/ENDE_, and the
    /// number after each property name's first underscore is that property's column.
    /// </summary>
    public record PROGRAMM(string ProgramNumber_10, string ProgramType_20, string Remark_30, double ProcessingTime_40, double FileType_50, Boolean IncreasingRecordNumberFlag_60, string PartTypeIndex_70);
    public record FERTIGUNG_AUFTRAG_TMP(string JobName_10, string ProductionOrderName_20, string ProductionStatus_30, string ProgramName_40, int TargetNumber_50);
    public record ANALYTICS_DATA(string AnalyticsKey_10, string AnalyticsValue_20);
    public record LTT_CALLS(string TableIdentifier_10);
    public record MICROJOINT(string TableIdentifier_10, Boolean ProgrammedMicrojointsActive_100, Boolean AutomaticMicrojointsActive_110, double MicrojointWidthSmallContour_120_mm, double MicrojointWidthMediumContour_130_mm, double MicrojointWidthLargeContour_140_mm, double MinContourDimensiontInX_150_mm, double MaxContourDimensionInX_160_mm, double MinContourDimensionInY_170_mm, double MaxContourDimensionInY_180_mm, int PiercingTypeAfterMicrojoint_190, Boolean NanoJointProgramActive_280, int NanoJointStabilityLargeContour_290)
    {
        /// <summary>
        /// Declared outside the positional list, yet written at column 270, between columns 190 and
        /// 280; being init-only, it is false unless set.
        /// </summary>
        public bool AutomaticNanoJointActive_270 { get; init; }
    }
    public record LEAD_IN(string TableName_10, int SmallContourApproachStrategy_20, int MediumContourApproachStrategy_30, int LargeContourApproachStrategy_40, int SmallContourPiercingType_50, int MediumContourPiercingType_60, int LargeContourPiercingType_70, int SmallContourVaporizingType_140, int MediumContourVaporizingType_150, int LargeContourVaporizingType_160, double SmallContourLinearAppLength_170_mm, double MediumContourLinearAppLength_180_mm, double LargeContourLinearAppLength_190_mm, double SmallContourArcRadius_200_mm, double MediumContourArcRadius_210_mm, double LargeContourArcRadius_220_mm, double SmallContourAppAngle_230_deg, double MediumContourAppAngle_240_deg, double LargeContourAppAngle_250_deg, double SmallContourPrecutLength_260_mm, double MediumContourPrecutLength_270_mm, double LargeContourPrecutLength_280_mm)
    {
        /// <summary>
        /// These defaults are written unless overridden with init, and their columns 80 to 130 land
        /// between the positional columns 70 and 140 in the output.
        /// </summary>
        public int SmallContourApproachMethod_80 { get; init; } = 1;
        public int MediumContourApproachMethod_90 { get; init; } = 1;
        public int LargeContourApproachMethod_100 { get; init; } = 1;
        public int SmallContourApproachCuttingType_110 { get; init; } = 300;
        public int MediumContourApproachCuttingType_120 { get; init; } = 200;
        public int LargeContourApproachCuttingType_130 { get; init; } = 100;
    }
    public record PARTS_IN_PROGRAM(string MainProgramName_10, string PartIdentityNumber_30, string PartFileName_50, int PartCount_60, double ProcessingTime_80_min, double Area_90_mm2, double DimensionX_130_mm, double DimensionY_140_mm, Boolean RegistrationPart_170, double OffsetX_180_mm, double OffsetY_190_mm, double PiercelineProcessingTime_200_min, double CuttingLength_210_mm, int PartType_240, int NumberOfMirroredParts_250, double AngularPositionInFile_260_deg);
    public record PARTS_IN_PROGRAM_POS(int Sequence_10, string MainProgramName_20, string PartName_30, double PositionX_60_mm, double PositionY_70_mm, double DimensionX_80_mm, double DimensionY_90_mm, double AngularPosition_100_deg, double CentroidX_150_mm, double CentroidY_160_mm, int UnloadSequence_190, int ReferencePart_200, string UnloadName_210, string PalletName_220, int PartClassification_240, int PartType_320, int Mirrored_330, int LabelGroupId_360);
    public record EINRICHTEPLAN_INFO(string Machine_10, int Type_20, string Controller_30, int Variant_40, string Company_50, string ProgramNumber_60, string Programmer_70, string Date_80, string JobName_90, int NumberOfProgramRuns_100, string FileName_110, int MemoryRequirement_120, string MaterialId_130, double SheetWeight_140_kg, double MachiningTime_150_min, string Remark_160, Boolean Automated_170, Boolean FlatToPsxxxProgram_180, string SetupPlanFileName_190, string StorageGoods_200, string PlatformType_360, string PowerClass_370, string SoftwareVersion_380, double WorkingRangeX_390_mm, double WorkingRangeY_400_mm, string EquipmentNumber_410);
    public record MACHINE_LOAD_DATA(string LoadName_10, int LoadingType_50, Boolean CalibrationActive_60, int PalletChangerType_100, int SheetStop_110, int MeasureSheetPosition_120, double MeasuringRangeX_130_mm, double MeasuringRangeY_140_mm, int MeasuringCorner_150);
    public record SHEET_LOAD_DATA(string LoadName_10, Boolean DoubleSheetDetectionActive_30, Boolean SheetAlignmentActive_60, int PeelingType_80, string SuctionCutConfiguration1_110, string SuctionCupConfiguration2_120, string SuctionCupConfiguration3_130, string SuctionCupConfiguration4_140, int LoadingType_230, int TransportMode_240, int SunctionCupGroup1_260, int SunctionCupGroup2_270, int SunctionCupGroup3_280, int SunctionCupGroup4_290, int SuctionCupSelectionType_300, string SuctionCupConfiguration5_310, string SuctionCupConfiguration6_320, string SuctionCupConfiguration7_330, string SuctionCupConfiguration8_340, Boolean FanningMagnetActive_350, Boolean RotatingCylinderActive_360);
    public record SHEET_LOAD(string LoadName_10, int LoadingType_500, int SunctionCupGroup1_520, int SunctionCupGroup2_530, int SunctionCupGroup3_540, int SunctionCupGroup4_550, Boolean DoubleSheetDetectionActive_580, Boolean PeelingActive_590, int SheetStop_620, int MeasureSheetPosition_630, double MeasuringRangeX_640_mm, double MeasuringRangeY_650_mm, Boolean CalibrationActive_660, int PalletChangerType_690, int MeasuringCorner_700, Boolean FanningMagnetActive_720, Boolean RotatingCylinderActive_730, int SuctionCupSelectionType_810, int AlignSheetOnLoading_820, string SuctionCutConfiguration1_830, string SuctionCupConfiguration2_840);
    public record SHEET_UNLOAD(string UnloadName_10, int UnloadingType_580);
    public record SHEET_TECH(string TableIdentifier_10, double SheetDimensionX_20_mm, double SheetDimensionY_30_mm, double SheetDimensionZ_40_mm, int ValdanoId_200, double ActualSheetDimensionX_220_mm, double ActualSheetDimensionY_230_mm, string MaterialId_240, double MaterialDensity_260_kgperdm3, int DynamicsLevel_280, string MaterialDesignator_290);
    /// <summary>
    /// SheetOffsetX and SheetOffsetY carry no column number, so they are not written themselves;
    /// they only shift the computed Approx positions below.
    /// </summary>
    public record SHEET_MEASURE(string TableIdentifier_10, int MeasuringType_20, double SensorMeasurement_40_mm, double Corner1PositionX_50_mm, double Corner1PositionY_60_mm, double Corner1EdgeLengthX_90_mm, double Corner1EdgeLengthY_100_mm, double Corner2PositionX_110_mm, double Corner2PositionY_120_mm, double Corner2EdgeLengthX_150_mm, double Corner2EdgeLengthY_160_mm, double Hole1PositionX_170_mm, double Hole1PositionY_180_mm, double Hole1Diameter_210_mm, double Hole2PositionX_220_mm, double Hole2PositionY_230_mm, double Hole2Diameter_260_mm, double SheetOffsetX, double SheetOffsetY)
    {
        /// <summary>
        /// Computed get-only properties are public, so they are written like the stored ones; each
        /// adds the sheet offset to the matching measured position.
        /// </summary>
        public double ApproxCorner1PositionX_70_mm => Corner1PositionX_50_mm + SheetOffsetX;
        public double ApproxCorner1PositionY_80_mm => Corner1PositionY_60_mm + SheetOffsetY;
        public double ApproxCorner2PositionX_130_mm => Corner2PositionX_110_mm + SheetOffsetX;
        public double ApproxCorner2PositionY_140_mm => Corner2PositionY_120_mm + SheetOffsetY;
        public double ApproxHole1PositionX_190_mm => Hole1PositionX_170_mm + SheetOffsetX;
        public double ApproxHole1PositionY_200_mm => Hole1PositionY_180_mm + SheetOffsetY;
        public double ApproxHole2PositionX_240_mm => Hole2PositionX_220_mm + SheetOffsetX;
        public double ApproxHole2PositionY_250_mm => Hole2PositionY_230_mm + SheetOffsetY;

        /// <summary>
        /// Both compare magnitudes after Round(3) but return the original signed value; a tie goes
        /// to a in AbsMax and to b in AbsMin.
        /// </summary>
        private static double AbsMax(double a, double b) => Math.Abs(a.Round(3)) >= Math.Abs(b.Round(3)) ? a : b;
        private static double AbsMin(double a, double b) => Math.Abs(a.Round(3)) < Math.Abs(b.Round(3)) ? a : b;
        /// <summary>
        /// Example: edge lengths X = -200 and Y = 100 give AbsMax -200, so positions 1 and 2 are
        /// -150 and -50, and AbsMin 100 gives position 3 as 50.
        /// </summary>
        public double Corner1MeasuringPosition1_300_mm => AbsMax(Corner1EdgeLengthX_90_mm, Corner1EdgeLengthY_100_mm) * 0.75;
        public double Corner1MeasuringPosition2_310_mm => AbsMax(Corner1EdgeLengthX_90_mm, Corner1EdgeLengthY_100_mm) * 0.25;
        public double Corner1MeasuringPosition3_320_mm => AbsMin(Corner1EdgeLengthX_90_mm, Corner1EdgeLengthY_100_mm) * 0.5;
        public double Corner2MeasuringPosition1_330_mm => AbsMax(Corner2EdgeLengthX_150_mm, Corner2EdgeLengthY_160_mm) * 0.75;
        public double Corner2MeasuringPosition2_340_mm => AbsMax(Corner2EdgeLengthX_150_mm, Corner2EdgeLengthY_160_mm) * 0.25;
        public double Corner2MeasuringPosition3_350_mm => AbsMin(Corner2EdgeLengthX_150_mm, Corner2EdgeLengthY_160_mm) * 0.5;
    }
    public record PROGRAM_PROPERTIES(int ProgramType_20, int FluidSprayMode_80);
}
