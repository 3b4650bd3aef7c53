using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CF
{
    /// <summary> 
    /// MIT 5-Axis Arc-Command Conversion module
    /// </summary>
    /// <remarks>Allows the Code Finisher to use 5-Axis Arc commands on the
    /// 5-Axis machines.
    /// </remarks>
    internal static class MitsArc5Axis
    {
        /// <summary>
        /// True when the W/U (or C/A) values were found to be the same on
        /// every line of the arc command.
        /// </summary>
        private static bool IsPlane = false;

        /// <summary>
        /// Method to convert 5-axis arc-command data to 3-axis arc data
        /// </summary>
        /// <param name="ArcData">List of strings containing the potential arc commands</param>
        /// <returns>A string list that has the 5-axis arc commands truncated to 3-axis</returns>
        public static object MitsCheckArc(List<string> ArcData)
        {
            // Taken before any removal, so the switch below keys on the original row count; more
            // than 32767 rows overflows and throws.
            short k = checked((short)ArcData.Count);
            // Two rows or fewer are returned untouched and IsPlane keeps its value from the
            // previous call.
            if (ArcData.Count > 2)
            {
                // Checks the U and W values of all lines to make sure that all
                // requested moves would work
                CheckWUValue(ref ArcData);
                // IsPlane represents if the U & W values were deemed to be
                // constant for all lines.
                if (IsPlane)
                    switch (k - 4)
                    {
                        // 30 lines input will now output as only 4 lines
                        case 26:
                        {
                            // Each call removes rows starting at an index that has already shifted
                            // from the calls before it, so the order of these calls decides which
                            // rows survive; 30 - 6 - 6 - 6 - 8 = 4.
                            RemoveArcData(ref ArcData, 6, 0);
                            RemoveArcData(ref ArcData, 6, 1);
                            RemoveArcData(ref ArcData, 6, 2);
                            RemoveArcData(ref ArcData, 8, 3);
                            break;
                        }

                        // 24 lines input will now output as only 6 lines
                        case 20:
                        {
                            // 24 - 4 - 4 - 4 - 4 - 2 = 6 rows remain.
                            RemoveArcData(ref ArcData, 4, 0);
                            RemoveArcData(ref ArcData, 4, 1);
                            RemoveArcData(ref ArcData, 4, 2);
                            RemoveArcData(ref ArcData, 4, 3);
                            RemoveArcData(ref ArcData, 2, 4);
                            break;
                        }

                        // 16 lines input will now output as only 4 lines
                        case 12:
                        {
                            // 16 - 4 - 4 - 4 = 4 rows remain.
                            RemoveArcData(ref ArcData, 4, 0);
                            RemoveArcData(ref ArcData, 4, 1);
                            RemoveArcData(ref ArcData, 4, 2);
                            break;
                        }

                        // 14 lines input will now output as only 4 lines
                        case 10:
                        {
                            // 14 - 3 - 2 - 2 - 3 = 4 rows remain.
                            RemoveArcData(ref ArcData, 3, 0);
                            RemoveArcData(ref ArcData, 2, 1);
                            RemoveArcData(ref ArcData, 2, 2);
                            RemoveArcData(ref ArcData, 3, 3);
                            break;
                        }

                        // 12 lines input will now output as only 4 lines
                        case 8:
                        {
                            // 12 - 2 - 2 - 2 - 2 = 4 rows remain.
                            RemoveArcData(ref ArcData, 2, 0);
                            RemoveArcData(ref ArcData, 2, 1);
                            RemoveArcData(ref ArcData, 2, 2);
                            RemoveArcData(ref ArcData, 2, 3);
                            break;
                        }

                        // 10 lines input will now output as only 4 lines
                        case 6:
                        {
                            // Indices refer to the list as already shortened, so repeated indices
                            // remove neighbouring rows of the original list; 10 - 6 = 4.
                            ArcData.RemoveAt(0);
                            ArcData.RemoveAt(1);
                            ArcData.RemoveAt(2);
                            ArcData.RemoveAt(2);
                            ArcData.RemoveAt(3);
                            ArcData.RemoveAt(3);
                            break;
                        }

                        // 8 lines input will now output as only 4 lines
                        case 4:
                        {
                            ArcData.RemoveAt(0);
                            ArcData.RemoveAt(1);
                            ArcData.RemoveAt(2);
                            ArcData.RemoveAt(3);
                            break;
                        }

                        // 6 lines input will now output as only 2 lines
                        case 2:
                        {
                            // Two removals at index 0 drop the first two rows, then the two after
                            // the first survivor; 6 - 4 = 2.
                            ArcData.RemoveAt(0);
                            ArcData.RemoveAt(0);
                            ArcData.RemoveAt(1);
                            ArcData.RemoveAt(1);
                            break;
                        }

                        // 4 lines input will now output as only 2 lines
                        case 0:
                        {
                            ArcData.RemoveAt(0);
                            ArcData.RemoveAt(1);
                            break;
                        }
                    }
            }

            // Counts with no matching case come back unchanged; the list is also changed in place
            // through the caller's reference.
            return ArcData;
        }

        /// <summary>
        /// Removes a given number of rows from the Arc Command string list.
        /// </summary>
        /// <param name="AData"></param>
        /// <param name="Ct"></param>
        /// <param name="Index"></param>
        public static void RemoveArcData(ref List<string> AData, short Ct, short Index)
        {
            // Every pass removes at the same index because later rows shift down; Ct past the end
            // throws ArgumentOutOfRangeException.
            for (short k = 1, loopTo = Ct; k <= loopTo; k++)
                AData.RemoveAt((int)Index);
        }

        /// <summary>
        /// Checks whether the W/U (or C/A) values stay the same on every arc command row
        /// </summary>
        /// <param name="ArcData"></param>
        public static void CheckWUValue(ref List<string> ArcData)
        {
            string[] NW = null;
            string[] UA = null;
            // Set before the loop; a row that fails to parse clears it, so the caller does not
            // truncate.
            IsPlane = true;
            try
            {
                string ANW;
                int R, T;
                for (short k = 0, loopTo = checked((short)(ArcData.Count - 1)); k <= loopTo; k++)
                {
                    // The first nine characters are skipped so letters in the row prefix are not
                    // taken as axis addresses.
                    ANW = ArcData[k].Remove(0, 9);
                    if (ANW.Contains("A"))
                    {
                        // IndexOf returns -1 when a letter is missing, so T or R becomes 0 and the
                        // row is treated as not being on a plane.
                        T = ArcData[k].IndexOf("C", 9) + 1;
                        R = ArcData[k].IndexOf("A", 9) + 1;
                    }
                    else
                    {
                        R = ArcData[k].IndexOf("U", 9) + 1;
                        T = ArcData[k].IndexOf("W", 9) + 1;
                    }
                    if (T == 0 || R == 0)
                    {
                        IsPlane = false;
                        break;
                    }
                    NW = (string[])Utils.CopyArray(NW, new string[k + 1]);
                    UA = (string[])Utils.CopyArray(UA, new string[k + 1]);
                    // The first value runs from just after the C or W up to the A or U; this
                    // assumes C/W comes before A/U on the row.
                    NW[k] = ArcData[k].Substring(T, R - T - 1);
                    // The second value runs to the end of the row, so anything after it must parse
                    // as a number too.
                    UA[k] = ArcData[k].Substring(R, ArcData[k].Length - R);
                    if (k != 0)
                    {
                        // If the value changes to not be equal to the previous line
                        // value it is ok to break out of the checking loop.
                        if (Convert.ToDouble(NW[k]) != Convert.ToDouble(NW[checked(k - 1)]) | Convert.ToDouble(UA[k]) != Convert.ToDouble(UA[checked(k - 1)]))
                        {
                            IsPlane = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // The message is shown and the exception is swallowed, so the caller carries on
                // with IsPlane cleared.
                IsPlane = false;
                MessageBox.Show(ex.Message);

                ProjectData.ClearProjectError();
            }
        }
    }
}
