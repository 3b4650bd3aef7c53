/*
 * Connects to a running MetaCAM instance, picks one part and, if that part's numeric property 14
 * is one of the listed macro IDs and it has no used tool whose property 17 contains "Shear",
 * places a single Shear tool. The tool's X is numeric property 11 moved by half the tool width.
 * Its Y is centred on the span covered by polyline segments that run along that X. Tool sizes come
 * from mcamauto.ini beside the assembly. Any exception in Run ends the process with -1, and a
 * message box appears first only when Engine is false.
 */
using MetaCAMLib;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace PriveTia
{
    class Program
    {
        /// <summary>
        /// Starts true and is set false in GetMetaCAM only after the lookup by the name passed as
        /// app succeeds without throwing.
        /// </summary>
        static bool Engine = true;
        /// <summary>
        /// Only parts whose numeric property 14 equals one of these values get a shear.
        /// </summary>
        readonly static int[] MacIDs = { 9996, 19996, 9740, 19740, 29740 };
        public static void Run()
        {
            // Get Running MetaCAM instance
            IaMetaCAM mc = GetMetaCAM("MetaCAM5.Application.5");
            if (mc == null)
            {
                return;
            }

            try
            {
                // Get Macro Parent Part
                IaPart part;
                string iniPath = GetLocalFile("mcamauto.ini");
                int partCount = mc.GetPartCount();
                // With one part, that part is used; otherwise the active part is used, and if
                // there is none, the last part is used.
                if (partCount == 1)
                {
                    part = mc.GetPartByIndex(0);
                }
                else
                {
                    part = mc.GetActivePart();
                    if (part == null)
                    {
                        part = mc.GetPartByIndex(partCount - 1);
                    }
                }

                if (part == null)
                {
                    return;
                }

                // Ensure the Macro ID matches one assigned to this macro
                int macId = (int)part.GetNumericProp(14);
                if (part == null || !MacIDs.Contains(macId))
                {
                    return;
                }

                // Check if a shear line already exists
                int nUsedTools;
                // Tool index -1 with property 0 yields the used-tool count as text; if it does not
                // parse, the count is 0 and the loop below does nothing.
                int.TryParse(part.GetUsedToolProp(-1, 0), out nUsedTools);
                for (int i = nUsedTools - 1; i >= 0; i--)
                {
                    if (part.GetUsedToolProp(i, 17).Contains("Shear"))
                    {
                        return;
                    }
                }

                double x = part.GetNumericProp(11);
                double y = part.GetNumericProp(12);
                // These sentinels leave yMax below yMin when no segment matches, which the check
                // after the loop detects.
                double yMin = double.MaxValue;
                double yMax = double.MinValue;
                int nEnt = part.GetEntityCount();
                for (int i = 0; i < nEnt; i++)
                {
                    if (part.GetEntityType(i) != (int)MCtEntityType.mcPlineType)
                    {
                        // We only care about PolyLines
                        continue;
                    }

                    IaPline line = part.GetPline(i);
                    int segCount = line.GetSegCount();
                    // Polylines with fewer than four segments are skipped.
                    if (segCount < 4)
                    {
                        continue;
                    }
                    for (int j = 0; j < segCount; j++)
                    {
                        // Exact equality is used, so only segments whose start and end X both
                        // equal x count as lying on that line.
                        if (line.GetSegProp(j, (int)MCtSegProps.mcSegPropsStartX) == x &&
                            line.GetSegProp(j, (int)MCtSegProps.mcSegPropsEndX) == x)
                        {
                            double start = line.GetSegProp(j, (int)MCtSegProps.mcSegPropsStartY);
                            double end = line.GetSegProp(j, (int)MCtSegProps.mcSegPropsEndY);
                            // Swapping makes start ≤ end, so each segment widens the range
                            // correctly whichever way it was drawn.
                            if (start > end)
                            {
                                double swap = end;
                                end = start;
                                start = swap;
                            }
                            if (start < yMin)
                            {
                                yMin = start;
                            }
                            if (end > yMax)
                            {
                                yMax = end;
                            }
                        }
                    }
                }

                // When no segment matched, the range falls back to 0 through numeric property 12.
                if (yMax < yMin)
                {
                    yMax = y;
                    yMin = 0;
                }

                // Get Tool Size Input
                IaSysHelper sys = mc.GetSysHelper();
                // A value of "0", or a missing key, falls through to ToolWidth, which defaults to
                // 8.00; text that does not parse leaves the width at 0.
                string toolWidthParam = sys.ReadINIString("Options", "IxdalinBusShearWidth", "0", iniPath);
                if (toolWidthParam == "0")
                {
                    // Alt Option
                    toolWidthParam = sys.ReadINIString("Options", "ToolWidth", "8.00", iniPath);
                }
                double toolWidth;
                double.TryParse(toolWidthParam, out toolWidth);

                string toolLengthParam = sys.ReadINIString("Options", "IxdalinBusShearLength", "0", iniPath);
                if (toolLengthParam == "0")
                {
                    // Alt Option
                    toolLengthParam = sys.ReadINIString("Options", "ToolLength", "25.00", iniPath);
                }
                double toolLength;
                double.TryParse(toolLengthParam, out toolLength);

                // For example, x = 100 and a width of 8 give x = 104; segments from 10 to 40 and
                // from 5 to 20 give yMin 5, yMax 40, yCenter 22.5 and length 35.
                x += (toolWidth / 2);
                double yCenter = (yMax + yMin) / 2;

                double length = yMax - yMin;

                // These limits are checked after the half-width shift, so x is the shifted value.
                if (x < 15 || length < 6)
                {
                    return;
                }

                part.PlaceTool("Shear", 90, (int)MCtPatternType.mcToolPatternNone, x, yCenter, 0, 1, 1, 1, 1, 180);
                part.ExplodePunchTooling("", 0);
            }
            catch (Exception ex)
            {
                // Because the process exits here, the catch in MainWindow never sees exceptions
                // from this block.
                if (!Engine)
                {
                    ShowError(ex.Message);
                }
                Environment.Exit(-1);
            }
        }
        // Kept out of Run, so Run itself needs no WPF assembly until an error is shown.
        private static void ShowError(string message) => MessageBox.Show(message);
        /// <summary>
        /// Resolves the name against the folder of the executing assembly, not the working
        /// directory.
        /// </summary>
        private static string GetLocalFile(string name)
        {
            string assemblyFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return System.IO.Path.Combine(assemblyFolder, name);
        }
        private static IaMetaCAM GetMetaCAM(string app)
        {
            IaMetaCAM mc = null;
            try
            {
                // A session ID given in MetaCAMAppID is tried first. On failure the macro falls
                // back to the registered program ID.
                // A MetaCAM object in this process (where COM is absent) is found under the same
                // name in the AppDomain data.
                var appID = Environment.GetEnvironmentVariable("MetaCAMAppID");
                if (!String.IsNullOrEmpty(appID))
                {
                    try
                    {
                        mc = (IaMetaCAM)(AppDomain.CurrentDomain.GetData(appID) ?? Marshal.GetActiveObject(appID));
                    }
                    catch { }
                }
                // With `??`, GetActiveObject is only called when the AppDomain holds no object
                // under that name.
                if (mc == null)
                {
                    // If this throws, the outer catch returns null and Engine stays true, so Run
                    // returns without doing anything.
                    mc = (IaMetaCAM)(AppDomain.CurrentDomain.GetData(app) ?? Marshal.GetActiveObject(app));
                    Engine = false;
                }
            }
            catch (Exception)
            {

            }
            return mc;
        }
    }
}
