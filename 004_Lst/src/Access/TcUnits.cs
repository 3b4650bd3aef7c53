/*
 * Converts a number given with a unit string into one fixed base unit per quantity: millimetres,
 * square millimetres, seconds, metres per second, metres per second squared, kilograms, kilograms
 * per cubic metre, or bar. Each public method passes its own factor table to TryConvert, which
 * multiplies the value by the factor found for the unit key. An unknown unit yields false and zero
 * rather than an exception.
 */
using System.Collections.Generic;

namespace Lst.Access
{
    internal static class TcUnits
    {
        /// <summary>
        /// Factors map each unit to millimetres; for example 2 "in" times 25.4 gives 50.8 mm.
        /// </summary>
        private static readonly IDictionary<string, double> sToMillimeterFactors = new Dictionary<string, double>
        {
            { "mm", 1.0 },
            { "um", 0.001 },
            { "m", 1000.0 },
            { "in", 25.4 }
        };

        private static readonly IDictionary<string, double> sToSquareMillimeterFactors = new Dictionary<string, double>
        {
            { "mm2", 1.0 },
            { "um2", 1e-6 },
            { "m2", 1e6 },
            { "in2", 645.16 }
        };

        private static readonly IDictionary<string, double> sToSecondFactors = new Dictionary<string, double>
        {
            { "s", 1.0 },
            { "min", 60.0 },
            { "h", 3600.0 },
        };

        /// <summary>
        /// Per-minute speeds also divide by 60, so 600 "mm/min" times 1/60000 gives 0.01 m/s.
        /// </summary>
        private static readonly IDictionary<string, double> sToMeterPerSecondFactors = new Dictionary<string, double>
        {
            { "m/s", 1.0 },
            { "mm/s", 0.001 },
            { "in/s", 0.0254 },
            { "m/min", 1.0 / 60.0 },
            { "mm/min", 1.0 / 60000.0 },
            { "in/min", 0.0254 / 60.0 }
        };

        private static readonly IDictionary<string, double> sToMeterPerSquareSecondFactors = new Dictionary<string, double>
        {
            { "m/s2",   1.0 },
            { "mm/s2",   0.001 },
            { "in/s2",  0.0254 }
        };

        private static readonly IDictionary<string, double> sToKilogramFactors = new Dictionary<string, double>
        {
            { "kg", 1.0 },
            { "g",  0.001 },
            { "lb", 0.453592 }
        };

        /// <summary>
        /// The "g/cm3" entry evaluates to 1000, so 7.85 g/cm3 becomes 7850 kg/m3.
        /// </summary>
        private static readonly IDictionary<string, double> sToKilogramPerCubicMeterFactors = new Dictionary<string, double>
        {
            { "kg/m3",   1.0 },
            { "kg/dm3",  1000.0 },
            { "g/cm3",   0.001 / 1e-6 },
            { "lb/in3",  27679.882131417806 }
        };

        /// <summary>
        /// Only "bar" itself is accepted, so any other pressure unit fails to convert.
        /// </summary>
        private static readonly IDictionary<string, double> sToBarFactors = new Dictionary<string, double>
        {
            { "bar",   1.0 }
        };

        public static bool TryConvertToMillimeter(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToMillimeterFactors, out converted);
        }

        public static bool TryConvertToSquareMillimeter(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToSquareMillimeterFactors, out converted);
        }

        public static bool TryConvertToSecond(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToSecondFactors, out converted);
        }

        public static bool TryConvertToMeterPerSecond(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToMeterPerSecondFactors, out converted);
        }

        public static bool TryConvertToMeterPerSquareSecond(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToMeterPerSquareSecondFactors, out converted);
        }

        public static bool TryConvertToKilogram(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToKilogramFactors, out converted);
        }

        public static bool TryConvertToKilogramPerCubicMeter(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToKilogramPerCubicMeterFactors, out converted);
        }

        public static bool TryConvertToBar(double value, string unit, out double converted)
        {
            return TryConvert(value, unit, sToBarFactors, out converted);
        }

        /// <summary>
        /// The lookup uses the default ordinal string comparer, so keys must match exactly,
        /// including case; "MM" or "mm " is rejected.
        /// </summary>
        public static bool TryConvert(double value, string unit, IDictionary<string, double> factors, out double converted)
        {
            // A null unit makes TryGetValue throw ArgumentNullException instead of returning
            // false.
            if (factors.TryGetValue(unit, out double factor))
            {
                converted = value * factor;
                return true;
            }
            // The out value has to be assigned on every path; it is the false result that marks
            // the unit as unknown.
            converted = 0.0;
            return false;
        }
    }    
}
