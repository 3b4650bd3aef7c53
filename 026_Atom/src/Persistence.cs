/*
 * Extension methods write a DateTime, enum or Guid to a Shifter, or read one back, depending on
 * the shifter's Reading flag. LookupTable loads a grid of numbers from a CSV file and finds values
 * between grid points by bilinear interpolation. PStaticAttribute marks classes and static fields.
 * Its Save and Load scan assemblies for marked fields and move their values between a stream and a
 * string-keyed dictionary via Swizzle. Assemblies registered through AutoIncludeAssembly are kept
 * in shared static state and scanned on every later call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Atom
{
    /// <summary>
    /// Provides functions for shifting types onto and off of other shifters.  Most types are already built in
    /// to the Shifter\Serializer classes that call these functions.  This allows us to easily add support for
    /// user-defined types.  It also helps with clarity, by removing much of the necessary verbosity for shifting 
    /// enums, datetimes, etc
    /// </summary>
    public static class Shifters
    {
        /// <summary>
        /// Writes the kind first and the binary value second, and reads them back in the same
        /// order. Local times are stored as UTC and converted back to local time on reading, so the
        /// stored number does not depend on the machine's time zone.
        /// </summary>
        public static Shifter ShiftDateTime(this Shifter s, ref DateTime dt)
        {
            DateTimeKind kind = dt.Kind;
            long longDate = kind == DateTimeKind.Local ? dt.ToUniversalTime().ToBinary() : dt.ToBinary();
            s.ShiftEnum(ref kind).Shift(ref longDate);
            if (s.Reading)
            {
                DateTime temp = DateTime.FromBinary(longDate);
                dt = (kind == DateTimeKind.Local) ? temp.ToLocalTime() : temp;
            }
            return s;
        }

        /// <summary>
        /// Stores the enum by its name rather than its number, so reordering members keeps old data
        /// readable. Renaming a member makes Enum.Parse throw on load.
        /// </summary>
        public static Shifter ShiftEnum<T>(this Shifter s, ref T e)
        {
            string str = e.ToString();
            s.Shift(ref str);
            if (s.Reading)
            {
                e = (T)Enum.Parse(typeof(T), str);
            }
            return s;
        }
        
        public static Shifter ShiftGuid(this Shifter s, ref Guid guid)
        {
            // When reading, the buffer starts null and is filled by Shift; when writing, it holds
            // the Guid's 16 bytes.
            byte[] buf = s.Reading ? null : guid.ToByteArray();
            s.Shift(ref buf);
            if (s.Reading) guid = new Guid(buf);
            return s;
        }
    }

    public class LookupTable
    {
        private List<double> Xs = new List<double>();
        private List<double> Ys = new List<double>();
        /// <summary>
        /// Vals[j][i] is the value at Ys[j] and Xs[i]: one row per Y, one column per X.
        /// </summary>
        private List<List<double>> Vals = new List<List<double>>();

        /// <summary>
        /// The first line is a title cell followed by the X values; every later line is a Y value
        /// followed by that row's values. Both axes must be strictly increasing, or an IOException
        /// is thrown.
        /// </summary>
        public void LoadFromCSV(string file)
        {
            string[] lines = System.IO.File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                List<string> strs = lines[i].Split(',').ToList();
                string title = strs[0];
                strs.RemoveAt(0);
                List<double> vals = strs.Select(a => double.Parse(a)).ToList();
                if (i > 0)
                {
                    Ys.Add(double.Parse(title));
                    Vals.Add(vals);
                }
                else
                {
                    Title = title;
                    Xs = vals;
                }
            }
            for (int i = 1; i < Xs.Count; i++)
                if (Xs[i - 1] >= Xs[i]) throw new IOException();
            for (int i = 1; i < Ys.Count; i++)
                if (Ys[i - 1] >= Ys[i]) throw new IOException();
        }

        /// <summary>
        /// minX and maxX
        /// </summary>
        public double[] XRange
        {
            get { return new double[] { Xs[0], Xs.Last() }; }
        }

        /// <summary>
        /// minY and maxY
        /// </summary>
        public double[] YRange
        {
            get { return new double[] { Ys[0], Ys.Last() }; }
        }

        /// <summary>
        /// Fixes the numbers so that they are within range of the lookup table
        /// </summary>
        /// <returns>true if the xy values were re-coerced</returns>
        public bool CoerceXY(ref double x, ref double y)
        {
            bool retVal = false;
            // Clamps each axis separately, e.g. x = -3 with Xs[0] = 0 becomes 0 and the method
            // returns true.
            if (x < Xs[0]) { x = Xs[0]; retVal = true; }
            if (x > Xs.Last()) { x = Xs.Last(); retVal = true; }
            if (y < Ys[0]) { y = Ys[0]; retVal = true; }
            if (y > Ys.Last()) { y = Ys.Last(); retVal = true; }
            return retVal;
        }

        public double this[double x, double y]
        {
            get
            {
                if (x < Xs[0] || x > Xs.Last() ||
                    y < Ys[0] || y > Ys.Last())
                {
                    throw new ArgumentOutOfRangeException();
                }
                // Searches cells from the top down, so a point on a shared grid line takes the
                // higher cell. Its rate is then 0 or 1, so the result is the same either way. With
                // a single X or Y value there is no cell, and the final throw fires.
                for (int i = Xs.Count - 1; i >= 1; i--)
                {
                    double minX = Xs[i - 1];
                    double maxX = Xs[i];
                    if (x < minX || x > maxX) continue;
                    for (int j = Ys.Count - 1; j >= 1; j--)
                    {
                        double minY = Ys[j - 1];
                        double maxY = Ys[j];
                        if (y < minY || y > maxY) continue;
                        double rateY = (y - minY) / (maxY - minY);
                        double rateX = (x - minX) / (maxX - minX);

                        // Blends along Y at the low and high X columns, then blends those two
                        // results along X. Example: Xs {0,10}, Ys {0,1}, rows [0,10] and [20,30],
                        // at x=5, y=0.5: run1 = 10, run2 = 20, result 15.
                        double run1 = Vals[j - 1][i - 1] * (1.0 - rateY) + Vals[j][i - 1] * (rateY);
                        double run2 = Vals[j - 1][i] * (1.0 - rateY) + Vals[j][i] * (rateY);
                        return run1 * (1 - rateX) + run2 * (rateX);
                    }
                }
                throw new ArgumentOutOfRangeException();
            }
        }

        public string Title { get; set; }
    }

    /// <summary>
    /// Simple attribute for dealing with automatic persistence
    /// Use Key property to set explicit key name
    /// Use Category property to set category
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field,
                    AllowMultiple = false)]
    public class PStaticAttribute : Attribute
    {
        /// <summary>
        /// Which category does this static belong to?
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// Overrides the default key of the declaring type's full name, a dot and the field name.
        /// </summary>
        public string Key { get; set; }

        public enum Format
        {
            Binary = 1,
            INI = 2
        }

        /// <summary>
        /// Only the field's attribute supplies category and key; the class attribute only marks the
        /// type for scanning.
        /// </summary>
        static void Process(System.Reflection.Assembly mainAssy,
                Stream stream, string category, bool iReading)
        {
            Dictionary<string, object> dict = null;
            HashSet<Assembly> assys = new HashSet<Assembly>();
            // The HashSet drops an assembly passed here that was also registered through
            // AutoIncludeAssembly.
            if (mainAssy == null) assys.Add(Assembly.GetEntryAssembly());
            else assys.Add(mainAssy);
            foreach (Assembly otherAssy in sAssembliesWithPStatics)
                assys.Add(otherAssy);
            if (category == null || category == "") category = "Default";
            Swizzle sw = new Swizzle();
            if (iReading)
            {
                // If the stream does not hold a string-keyed dictionary, loading stops and no
                // field changes.
                dict = sw.Read(stream) as Dictionary<string, object>;
                if (dict == null) return;
            }
            else dict = new Dictionary<string, object>();
            foreach (var assy in assys)
            {
                Type[] ts = null;
                try
                {
                    // Assemblies whose types cannot be listed are skipped rather than failing the
                    // whole save or load.
                    ts = assy.GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (Type t in ts)
                {
                    if (t.GetCustomAttributes(false).FirstOrDefault(a => a is PStaticAttribute) != null)
                    {
                        foreach (var field in t.GetFields(System.Reflection.BindingFlags.Static |
                                                           System.Reflection.BindingFlags.Public |
                                                            System.Reflection.BindingFlags.NonPublic))
                        {
                            var attrs = field.GetCustomAttributes(false).Where(a => a is PStaticAttribute);
                            if (attrs.Count() == 0) continue;
                            PStaticAttribute attr = attrs.First() as PStaticAttribute;
                            string cat = attr.Category ?? "Default";
                            // A field without a category belongs to "Default", which is also what
                            // a null or empty category argument becomes.
                            if (cat != category) continue;
                            string attrKey = attr.Key ?? t.FullName + "." + field.Name;
                            try
                            {
                                if (iReading)
                                {
                                    // Keys missing from the stream leave the field's current value
                                    // in place.
                                    if (dict.ContainsKey(attrKey)) field.SetValue(null, dict[attrKey]);
                                }
                                else dict.Add(attrKey, field.GetValue(null));
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }
                    }
                }
            }
            // The dictionary is written only once every assembly has been scanned.
            if (!iReading) sw.Write(stream, dict);
        }

        /// <summary>
        /// Include an assembly (other than the persiston's calling assembly) in the search for persistable
        /// events when saving/loading.  
        /// </summary>
        public static void AutoIncludeAssembly(Assembly assy)
        {
            // Must be called before Save or Load for that assembly's fields to be included.
            sAssembliesWithPStatics.Add(assy);
        }

        public static void Save(System.Reflection.Assembly assy, 
            Stream stream, string category, Format fmt)
        {
            Process(assy, stream, category, false);
        }

        public static void Load(Assembly assy, Stream stream, 
            string category, Format fmt)
        {
            Process(assy, stream, category, true);
        }

        private static HashSet<Assembly> sAssembliesWithPStatics = new HashSet<Assembly>();
    }

}
