/*
 * Persists static fields: fields marked with this attribute inside classes also marked with it, in
 * assemblies registered through AddAssembly, are gathered into a dictionary keyed by type full
 * name plus field name and written with AuCurl. Load reads that dictionary back and assigns each
 * value to the field found by splitting its key at the last dot. Assemblies must be registered
 * before Save or Load, because only registered ones are searched.
 */
using System.IO;
using System.Reflection;

namespace Dradetor
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public sealed class PStaticAttribute : Attribute
    {
        class Data
        {
            public int Version;
            public Dictionary<string, object> Keys;
        }

        /// <summary>
        /// Registry shared by Save and Load; a HashSet, so registering an assembly twice has no
        /// effect.
        /// </summary>
        static HashSet<Assembly> sAssemblies = new HashSet<Assembly>();
        const BindingFlags sBindFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Save(Stream stm)
        {
            var dKeys = new Dictionary<string, object>();
            foreach (var assy in sAssemblies)
            {
                foreach (var aT in assy.GetTypes())
                {
                    if (aT.GetCustomAttribute<PStaticAttribute>() == null)
                        continue;
                    foreach (var fld in aT.GetFields(sBindFlags))
                    {
                        if (fld.GetCustomAttribute<PStaticAttribute>() == null)
                            continue;
                        var key = aT.FullName + "." + fld.Name;
                        // Fields holding null are left out of the saved data, so a later Load
                        // leaves them untouched.
                        if (fld.GetValue(null) != null)
                            dKeys[key] = fld.GetValue(null);
                    }
                }
            }
            AuCurl.Save(new Data() { Version = 1, Keys = dKeys }, stm, false);
        }
        static Type GetType(string typename)
        {
            Type ret;
            foreach (var assy in sAssemblies)
                if ((ret = assy.GetType(typename)) != null)
                    return ret;
            return null;
        }
        public static void Load(Stream stm)
        {
            var sType = "";
            Type aT = null;
            try
            {
                // Any failure while reading ends Load quietly, keeping fields already assigned.
                var pVal = (Data)AuCurl.Load(stm);
                if (pVal == null)
                    return;
                foreach (var aK in pVal.Keys)
                {
                    var key = aK.Key;
                    // Splitting at the last dot keeps namespace dots in the type part: A.B.C.F
                    // gives type A.B.C and field F.
                    var i = key.LastIndexOf('.');
                    if (i != -1)
                    {
                        var type = key.Substring(0, i);
                        var fld = key.Substring(i + 1);
                        // The type lookup is reused while consecutive keys share the same type
                        // name.
                        if (type != sType)
                            aT = GetType(sType = type);
                        var fieldInfo = aT != null ? aT.GetField(fld, sBindFlags) : null;
                        // A value that cannot be assigned to its field is skipped so the remaining
                        // keys still load.
                        try
                        {
                            if (fieldInfo != null)
                                fieldInfo.SetValue(null, aK.Value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        public static void AddAssembly(Assembly assy)
        {
            sAssemblies.Add(assy);
        }
    }
}
