/*
 * Reads simulation settings from the Options section of the local Flux5X.ini file.
 */
namespace Flux
{
    internal static class QuickSimOptions
    {
        /// <summary>
        /// Each property read reopens the file, so changes to it show on the next read. A missing
        /// SimFactor gives 1.
        /// </summary>
        public static double SimSpeed
        {
            get
            {
                using (var ini = new IniFile(BA.GetLocalFile("Flux5X.ini"), "Options"))
                    return ini.GetD("SimFactor", 1);
            }
        }

        public static int SimInter
        {
            get
            {
                using (var ini = new IniFile(BA.GetLocalFile("Flux5X.ini"), "Options"))
                    return ini.GetN("SimInterpolation");
            }
        }

        public static List<int> CCSpeeds
        {
            get
            {
                using (var ini = new IniFile(BA.GetLocalFile("Flux5X.ini"), "Options"))
                    return ini.GetNs("CCSpeeds");
            }
        }
    }
}
