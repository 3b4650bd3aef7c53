/*
 * Builds Bag-derived types at run time, one per distinct list of field names and types, and fills
 * them from DataTable rows or dictionaries so that values can be read by name. Generated types
 * live in one run-only dynamic module and are cached under a text key built from their fields.
 * Access to members by name goes through IProperty objects, cached per type and member name. Their
 * getters and setters are emitted as dynamic methods, so reflection runs once per member. DBNull
 * values become null on the way in, and the typed Bag accessors return defaults for a null bag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;

namespace Dradetor
{
    using FE = Dictionary<string, IProperty>;
    using KVT = KeyValuePair<string, Type>;
    static public class DataUtil
    {
        #region Temporary Type generation

        /// <summary>
        /// Generated types keyed by the field signature built in DoGetTempType. The cache and the
        /// shared module builder are both used under _tmpsync.
        /// </summary>
        static private readonly Dictionary<string, Type> sTempTypes = new Dictionary<string,Type>(1000);
        static private readonly object _tmpsync = new object();

        /// <summary>
        /// Calculates the Type needed to hold all of the data in the given DataTable as well as any extraFields that
        /// are provided.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="extraFields"></param>
        /// <returns></returns>
        static public Type GetTempType(DataTable dt, KVT[] extraFields)
        {
            // Columns come first in table order, then the extra fields; this order decides both
            // the cache key and the order of the generated properties.
            var ret = new List<KVT>();
            if (dt != null)
                foreach (DataColumn dc in dt.Columns)
                    ret.Add(new KVT(dc.ColumnName, dc.DataType));
            if (extraFields != null && extraFields.Length > 0)
                ret.AddRange(extraFields);
            return GetTempType(ret);
        }
        /// <summary>
        /// Calculates the Type needed to hold all of the entries in the given Dictionary.
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        static private Type GetTempType(IDictionary<string, object> dict)
        {
            var ret = new List<KVT>();
            if (dict != null)
                foreach (var kv in dict)
                {
                    // A null value has no runtime type, so its property is typed object; e.g. {A:
                    // 5, B: null} yields the fields (A, Int32) and (B, Object).
                    Type t = typeof(object);

                    if (kv.Value != null)
                        t = kv.Value.GetType();

                    ret.Add(new KVT(kv.Key, t));
                }
            return GetTempType(ret);
        }
        static private Type GetTempType(List<KVT> fields)
        {
            lock (_tmpsync)
            {
                return DoGetTempType(fields);
            }
        }
        static private Type DoGetTempType(List<KVT> fields)
        {
            // With no fields, Bag itself is returned and nothing is cached.
            if (fields.Count == 0)
                return typeof(Bag);

            var ret = new StringBuilder();

            // Joins each name and short type name. E.g. (ID, int) and (Name, string) give "ID
            // Int32 Name String ", and the same fields in another order give a different key and a
            // separate type.
            foreach (var f in fields)
                ret.Append(f.Key + " " + f.Value.Name + " ");

            var key = ret.ToString();

            Type gendt;
            if (sTempTypes.TryGetValue(key, out gendt))
                return gendt;

            // The cache count numbers the type, e.g. _DataUtil_Type_0_ for the first. Each created
            // type is added to the cache, which keeps the names distinct within the module.
            var tb = GetModuleBuilder().DefineType("_DataUtil_Type_" + sTempTypes.Count + "_", TypeAttributes.Public, typeof(Bag));

            foreach (var f in fields)
            {
                var fieldname = f.Key;
                // Each property is backed by a private field named with a leading underscore, e.g.
                // Price is stored in _Price.
                var f_name = "_" + fieldname;

                var pb = tb.DefineProperty(fieldname, System.Reflection.PropertyAttributes.None, f.Value, null);
                var fb = tb.DefineField(f_name, f.Value, FieldAttributes.Private);

                // SpecialName and HideBySig mark the methods as property accessors, as compiled C#
                // properties are.
                var mattr = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;

                var getter = tb.DefineMethod("get_" + fieldname, mattr, f.Value, Type.EmptyTypes);
                {
                    var gen = getter.GetILGenerator();
                    // Getter body: load this, read the backing field, return it.
                    gen.Emit(OpCodes.Ldarg_0);
                    gen.Emit(OpCodes.Ldfld, fb);
                    gen.Emit(OpCodes.Ret);
                }

                var setter = tb.DefineMethod("set_" + fieldname, mattr, null, new Type[] { f.Value  });
                {
                    var gen = setter.GetILGenerator();
                    // Setter body: load this and the value argument, then store the value into the
                    // backing field.
                    gen.Emit(OpCodes.Ldarg_0);
                    gen.Emit(OpCodes.Ldarg_1);
                    gen.Emit(OpCodes.Stfld, fb);
                    gen.Emit(OpCodes.Ret);
                }

                pb.SetGetMethod(getter);
                pb.SetSetMethod(setter);
            }

            // After CreateType no members can be added, so every property must be defined above.
            gendt = tb.CreateType();

            sTempTypes.Add(key, gendt);

            return gendt;
        }
        #endregion


        /// <summary>
        /// Returns the cached IProperty for the named property or field, or null when the type has
        /// neither.
        /// </summary>
        static public IProperty GetProp(this Type type, string property)
        {
            return GetProp(type, property, null);
        }
        static public IProperty GetProp(this PropertyInfo info)
        {
            // ReflectedType selects the cache, so the entry lands with the type the PropertyInfo
            // was obtained from.
            return GetProp(info.ReflectedType, info.Name);
        }

        /// <summary>
        /// Reads columns 0 and 1 of each row by position. The casts unbox, so types must match
        /// exactly: an Int64 column read as int throws InvalidCastException, and a DBNull read into
        /// a non-nullable value type throws NullReferenceException. Being an iterator, the null
        /// check runs only when enumeration starts.
        /// </summary>
        static public IEnumerable<ValueTuple<T1, T2>> To<T1, T2>(this DataTable dt)
        {
            if (dt == null)
                yield break;

            foreach (DataRow dr in dt.Rows)
                yield return new ValueTuple<T1, T2>((T1)Cast(dr[0]), (T2)Cast(dr[1]));
        }
        /// <summary>
        /// Same rules as the two-column form, over columns 0 to 2.
        /// </summary>
        static public IEnumerable<ValueTuple<T1, T2, T3>> To<T1, T2, T3>(this DataTable dt)
        {
            if (dt == null)
                yield break;

            foreach (DataRow dr in dt.Rows)
                yield return new ValueTuple<T1, T2, T3>((T1)Cast(dr[0]), (T2)Cast(dr[1]), (T3)Cast(dr[2]));
        }
        static public IEnumerable<ValueTuple<T1, T2, T3, T4>> To<T1, T2, T3, T4>(this DataTable dt)
        {
            if (dt == null)
                yield break;

            foreach (DataRow dr in dt.Rows)
                yield return new ValueTuple<T1, T2, T3, T4>((T1)Cast(dr[0]), (T2)Cast(dr[1]), (T3)Cast(dr[2]), (T4)Cast(dr[3]));
        }
        static public IEnumerable<ValueTuple<T1, T2, T3, T4, T5>> To<T1, T2, T3, T4, T5>(this DataTable dt)
        {
            if (dt == null)
                yield break;

            foreach (DataRow dr in dt.Rows)
                yield return new ValueTuple<T1, T2, T3, T4, T5>((T1)Cast(dr[0]), (T2)Cast(dr[1]), (T3)Cast(dr[2]), (T4)Cast(dr[3]), (T5)Cast(dr[4]));
        }



        /// <summary>
        /// Creates a List of Bag objects for accessing the rows of the given DataTable by 
        /// field names rather than row and column indices. Returns null if the input datatable 
        /// is null. Also, tacks on any extraFields inside of the Bag structures.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="extraFields"></param>
        /// <returns></returns>
        static public List<Bag> ToBags(this DataTable dt, params KVT[] extraFields)
        {
            if (dt == null)
                return null;

            // Tables with the same column names and types reuse one cached type.
            var t = GetTempType(dt, extraFields);

            var ret = new List<Bag>(dt.Rows.Count);

            // The compiled new-expression creates instances without reflection per row. The
            // delegate is built once per call and reused for every row, and the cast to Func<Bag>
            // holds because t derives from Bag.
            var lambda = Expression.Lambda(Expression.New(t), null);
            var func = (Func<Bag>)lambda.Compile();

            var props = new List<IProperty>();

            // Properties are gathered in column order so that props[c] matches dr[c]; extra fields
            // are absent here and keep their default values.
            foreach (DataColumn dc in dt.Columns)
                props.Add(t.GetProp(dc.ColumnName));

            foreach (DataRow dr in dt.Rows)
            {
                var bag = func();

                for (var c = 0; c < props.Count; c++)
                    props[c].SetValue(bag, Cast(dr[c]));

                ret.Add(bag);
            }
            return ret;
        }
        /// <summary>
        /// Creates a Bag object of the appropriate type from the Dictionary.
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        static public Bag ToBag(this IDictionary<string, object> dict)
        {
            if (dict == null)
                return null;

            // Property types follow the values' runtime types, so dictionaries whose values differ
            // in type produce different generated types.
            var t = GetTempType(dict);

            var lambda = Expression.Lambda(Expression.New(t), null);
            var func = (Func<Bag>)lambda.Compile();

            var bag = func();

            foreach (var kv in dict)
            {
                var prop = t.GetProp(kv.Key);
                // The check skips keys for which no member was found.
                if (prop != null)
                    prop.SetValue(bag, Cast(kv.Value));
            }
            return bag;
        }
        /// <summary>
        /// Creates a Dictionary holding every property of the given bag by name.
        /// </summary>
        /// <param name="bag"></param>
        /// <returns></returns>
        static public Dictionary<string, object> ToDict(this Bag bag)
        {
            if (bag == null)
                return null;

            var ret = new Dictionary<string, object>();

            var t = bag.GetType();

            // GetProperties lists the public instance properties of the runtime type, inherited
            // ones included, and each is read back through Get.
            foreach (var pi in t.GetProperties())
                ret[pi.Name] = Get(bag, pi.Name);

            return ret;
        }
        #region Bag Accessors

        /// <summary>
        /// Typed shortcuts over Get&lt;T&gt;; GetID reads the property named ID unless another name
        /// is given.
        /// </summary>
        static public Id GetID(this Bag bag, string prop = "ID") { return Get<Id>(bag, prop); }
        static public double GetD(this Bag bag, string prop) { return Get<double>(bag, prop); }
        static public float GetF(this Bag bag, string prop) { return Get<float>(bag, prop); }
        static public int GetN(this Bag bag, string prop) { return Get<int>(bag, prop); }
        static public string GetS(this Bag bag, string prop) { return Get<string>(bag, prop); }
        static public T Get<T>(this Bag bag, string prop)
        {
            // A null bag gives default(T), e.g. 0 from GetN, instead of throwing.
            if (bag == null)
                return default(T);

            return bag.Get<T>(bag.GetProp(prop));
        }
        static public bool TryGet(this Bag bag, string prop, out object value)
        {
            return bag.TryGet(bag.GetProp(prop), out value);
        }
        static public object Get(this Bag bag, string prop) { return Get<object>(bag, prop); }
        static public void Set(this Bag bag, string prop, object value)
        {
            // Setting on a null bag does nothing.
            if (bag == null)
                return;

            bag.TrySet(bag.GetProp(prop), value);
        }

        #endregion


        #region PRIVATE

        private static object _modsync = new object();
        /// <summary>
        /// Creates, once per process, the run-only dynamic assembly and module that hold every
        /// generated type; run-only means the types cannot be saved to disk.
        /// </summary>
        internal static ModuleBuilder GetModuleBuilder()
        {
            lock (_modsync)
            {
                if (sModBuilder == null)
                {
                    AssemblyName assemblyName = new AssemblyName();
                    assemblyName.Name = "PXTempTypes";

                    AssemblyBuilder asmBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);

                    sModBuilder = asmBuilder.DefineDynamicModule(asmBuilder.GetName().Name);
                }
            }

            return sModBuilder;
        }

        static private ModuleBuilder sModBuilder;
        static private object Cast(object obj)
        {
            // DBNull is mapped to null; every other value, null included, passes through
            // unchanged.
            if (obj != null && obj.GetType() == typeof(DBNull))
                return null;

            return obj;
        }

        static private readonly object _propsync = new object();
        /// <summary>
        /// Per-type maps from member name to IProperty. The outer map is locked on itself, and the
        /// inner maps are read and filled under _propsync.
        /// </summary>
        static private readonly Dictionary<Type, Dictionary<string, IProperty>> sPropStorage = new Dictionary<Type, Dictionary<string, IProperty>>();

        internal static IProperty GetProp(this Type type, string property, FE dict)
        {
            // A null dict selects the shared cache for the type.
            if (dict == null)
                dict = type.GetPropStorage();

            lock (_propsync)
            {
                IProperty iprop;
                if (dict.TryGetValue(property, out iprop))
                    return iprop;

                // A missing member is cached as null too, so repeated lookups of the same name
                // skip reflection and keep returning null.
                var member = GetMember(type, property);
                if (member != null)
                    iprop = new Property(member);

                dict[property] = iprop;

                return iprop;
            }
        }
        internal static Dictionary<string, IProperty> GetPropStorage(this Type type)
        {
            Dictionary<string, IProperty> ds = null;

            lock (sPropStorage)
            {
                if (sPropStorage.TryGetValue(type, out ds))
                    return ds;

                sPropStorage[type] = ds = new Dictionary<string, IProperty>();
            }
            return ds;
        }

        private static MemberInfo GetMember(Type type, string field)
        {
            // A property wins over a field of the same name. Public, non-public, instance and
            // static members are searched, and FlattenHierarchy adds public and protected static
            // members of base types.
            var info = type.GetProperty(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (info != null)
                return info;

            return type.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        }

        /// <summary>
        /// Maps primitive value types to an indirect-load opcode and the IConvertible method that
        /// converts to that type. Only types listed here take the conversion path in the emitted
        /// setters, and enums are looked up by their underlying type.
        /// </summary>
        static private readonly Dictionary<Type, Tuple<OpCode, string>> sLoader = new Dictionary<Type, Tuple<OpCode, string>>
                                                                                      {
                                                                                          {typeof (sbyte), Tuple.Create(OpCodes.Ldind_I1, "ToSByte")},
                                                                                          {typeof(byte), Tuple.Create(OpCodes.Ldind_U1, "ToByte")},
                                                                                          {typeof(char), Tuple.Create(OpCodes.Ldind_U2, "ToChar")},
                                                                                          {typeof(short), Tuple.Create(OpCodes.Ldind_I2, "ToInt16")},
                                                                                          {typeof(ushort), Tuple.Create(OpCodes.Ldind_U2, "ToUInt16")},
                                                                                          {typeof(int), Tuple.Create(OpCodes.Ldind_I4, "ToInt32")},
                                                                                          {typeof(uint), Tuple.Create(OpCodes.Ldind_U4, "ToUInt32")},
                                                                                          {typeof(long), Tuple.Create(OpCodes.Ldind_I8, "ToInt64")},
                                                                                          {typeof(ulong), Tuple.Create(OpCodes.Ldind_I8, "ToUInt64")},
                                                                                          {typeof(bool), Tuple.Create(OpCodes.Ldind_I1, "ToBoolean")},
                                                                                          {typeof(double), Tuple.Create(OpCodes.Ldind_R8, "ToDouble")},
                                                                                          {typeof(float), Tuple.Create(OpCodes.Ldind_R4, "ToSingle")},
                                                                                          {typeof(DateTime), Tuple.Create(OpCodes.Ldind_R4, "ToDateTime")}
                                                                                      };

        static private readonly object[] sEmptyArray = new object[0];
        static private readonly Type sObjType = typeof(object);
        /// <summary>
        /// Emitted getters take (object) and return object; emitted setters take (object, object)
        /// and return nothing.
        /// </summary>
        static private readonly Type[] sGetArgs = new Type[] { typeof(object) };
        static private readonly Type[] sSetArgs = new Type[] { typeof(object), typeof(object) };

        private static Func<object, object> GetGetter(FieldInfo fi)
        {
            var dtype = fi.DeclaringType;
            var ftype = fi.FieldType;

            // Giving the declaring type as owner lets the dynamic method read that type's private
            // fields.
            var dyn = new DynamicMethod("_dyn_GetField_" + dtype.Namespace + "_" + dtype.Name + "_" + fi.Name, sObjType, sGetArgs, dtype);

            var gen = dyn.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            // For a boxed struct, Unbox yields a pointer into the box, so the field is read in
            // place.
            if (dtype.IsValueType)
                gen.Emit(OpCodes.Unbox, dtype);
            gen.Emit(OpCodes.Ldfld, fi);
            // Value-type results are boxed so that every getter returns object.
            if (ftype.IsValueType)
                gen.Emit(OpCodes.Box, ftype);
            gen.Emit(OpCodes.Ret);

            dyn.DefineParameter(0, ParameterAttributes.In, "obj");

            return (Func<object, object>)dyn.CreateDelegate(typeof(Func<object, object>));
        }
        private static Action<object, object> GetSetter(FieldInfo fi)
        {
            var dtype = fi.DeclaringType;
            var ftype = fi.FieldType;

            var dyn = new DynamicMethod("_dyn_SetField_" + dtype.Namespace + "_" + dtype.Name + "_" + fi.Name, null, sSetArgs, dtype);

            var gen = dyn.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            if (dtype.IsValueType)
                gen.Emit(OpCodes.Unbox, dtype);
            else
                gen.Emit(OpCodes.Castclass, dtype);
            gen.Emit(OpCodes.Ldarg_1);
            if (ftype.IsValueType)
            {
                if (ftype.IsEnum)
                    ftype = Enum.GetUnderlyingType(ftype);

                Tuple<OpCode, string> convinfo;
                // Listed primitives are converted through IConvertible with a null format
                // provider; e.g. a boxed long becomes int via ToInt32, so the value need not have
                // the field's exact type. No default is substituted for null on fields.
                if (sLoader.TryGetValue(ftype, out convinfo))
                {
                    var interfaceType = ftype.GetInterface("IConvertible");
                    if (interfaceType != null)
                    {
                        var convertMethod = interfaceType.GetMethod(convinfo.Item2);
                        gen.Emit(OpCodes.Castclass, interfaceType);
                        gen.Emit(OpCodes.Ldnull);
                        gen.Emit(OpCodes.Callvirt, convertMethod);
                    }
                    else
                    {
                        gen.Emit(OpCodes.Unbox, ftype);
                        gen.Emit(convinfo.Item1);
                    }
                }
                else
                {
                    // Other value types are unboxed, which needs the boxed value to be exactly
                    // that type.
                    gen.Emit(OpCodes.Unbox, ftype);
                    gen.Emit(OpCodes.Ldobj, ftype);
                }
            }
            else
                gen.Emit(OpCodes.Castclass, ftype);

            gen.Emit(OpCodes.Stfld, fi);

            gen.Emit(OpCodes.Ret);

            dyn.DefineParameter(1, ParameterAttributes.In, "obj");
            dyn.DefineParameter(2, ParameterAttributes.In, "value");

            return (Action<object, object>)dyn.CreateDelegate(typeof(Action<object, object>));
        }
        private static Func<object, object> GetGetter(PropertyInfo pi)
        {
            var dtype = pi.DeclaringType;

            // Non-public getters are accepted; a property with no getter at all throws here.
            var method = pi.GetGetMethod(true);
            if (method == null)
                throw new InvalidOperationException("Property cannot be read");

            var dyn = new DynamicMethod("_dyn_GetProp_" + dtype.Namespace + "_" + dtype.Name + "_" + pi.Name, sObjType, sGetArgs, dtype);

            var gen = dyn.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            // The object argument is cast to the declaring type before the virtual call to the
            // getter.
            gen.Emit(OpCodes.Castclass, dtype);
            gen.EmitCall(OpCodes.Callvirt, method, null);
            if (method.ReturnType.IsValueType)
                gen.Emit(OpCodes.Box, method.ReturnType);
            gen.Emit(OpCodes.Ret);

            dyn.DefineParameter(0, ParameterAttributes.In, "obj");

            return (Func<object, object>)dyn.CreateDelegate(typeof(Func<object, object>));
        }
        private static Action<object, object> GetSetter(PropertyInfo pi)
        {
            var dtype = pi.DeclaringType;
            var ptype = pi.PropertyType;

            var method = pi.GetSetMethod(true);
            if (method == null)
                throw new InvalidOperationException("Readonly property");

            var dyn = new DynamicMethod("_dyn_SetProp_" + dtype.Namespace + "_" + dtype.Name + "_" + pi.Name, null, sSetArgs, dtype);

            var gen = dyn.GetILGenerator();
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Castclass, dtype);
            gen.Emit(OpCodes.Ldarg_1);
            // Stays null unless the property type takes the IConvertible path; then it holds that
            // type's default, e.g. 0 for int.
            object dflt = null;
            if (ptype.IsValueType)
            {
                if (ptype.IsEnum)
                    ptype = Enum.GetUnderlyingType(ptype);

                Tuple<OpCode, string> convinfo;
                // For properties, conversion always goes through IConvertible and the opcode in
                // the table is not used.
                if (sLoader.TryGetValue(ptype, out convinfo))
                {
                    dflt = Activator.CreateInstance(ptype);
                    var interfaceType = typeof(IConvertible);
                    var convertMethod = interfaceType.GetMethod(convinfo.Item2);
                    gen.Emit(OpCodes.Castclass, interfaceType);
                    gen.Emit(OpCodes.Ldnull);
                    gen.Emit(OpCodes.Callvirt, convertMethod);
                }
                else
                {
                    gen.Emit(OpCodes.Unbox, ptype);
                    gen.Emit(OpCodes.Ldobj, ptype);
                }
            }
            else
                gen.Emit(OpCodes.Castclass, ptype);
            gen.Emit(OpCodes.Callvirt, method);

            gen.Emit(OpCodes.Ret);

            dyn.DefineParameter(1, ParameterAttributes.In, "obj");
            dyn.DefineParameter(2, ParameterAttributes.In, "value");

            var set = (Action<object, object>)dyn.CreateDelegate(typeof(Action<object, object>));
            // The wrapper turns a null value into dflt before conversion, since calling
            // IConvertible on null would throw; other property types get the raw delegate.
            if (dflt == null)
                return set;
            return (obj, value) => set(obj, value ?? dflt);
        }

        /// <summary>
        /// Allows for more generalized access to fields and properties.
        /// </summary>
        private class Property : IProperty
        {
            private readonly Func<object, object> mGet;
            private readonly Action<object, object> mSet;
            private readonly MemberInfo mInfo;

            /// <summary>
            /// Static accessors are invoked through reflection with no instance, because the
            /// emitted delegates expect a target object. A property with no setter leaves mSet
            /// null, which CanWrite reports. Fields always get both delegates.
            /// </summary>
            public Property(MemberInfo info)
            {
                mInfo = info;
                IsProperty = info is PropertyInfo;

                if (IsProperty)
                {
                    var pinfo = (PropertyInfo)info;
                    var getter = pinfo.GetGetMethod(true);
                    if (getter != null && getter.IsStatic)
                        mGet = obj => getter.Invoke(null, sEmptyArray);
                    else
                        mGet = GetGetter(pinfo);

                    var setter = pinfo.GetSetMethod(true);
                    if (setter != null)
                    {
                        if (setter.IsStatic)
                            mSet = (obj, value) => setter.Invoke(null, new[] { value });
                        else
                            mSet = GetSetter(pinfo);
                    }
                }
                else
                {
                    var finfo = (FieldInfo)info;
                    mGet = GetGetter(finfo);
                    mSet = GetSetter(finfo);
                }
            }

            public bool IsProperty { get; private set; }

            public string Name
            {
                get { return mInfo.Name; }
            }

            public bool CanRead
            {
                get { return mGet != null; }
            }

            public bool CanWrite
            {
                get { return mSet != null; }
            }

            public Type Type
            {
                // Reports the declared member type, e.g. an enum type rather than the underlying
                // type used for conversion.
                get { return IsProperty ? ((PropertyInfo)mInfo).PropertyType : ((FieldInfo)mInfo).FieldType; }
            }

            public object GetValue(object target)
            {
                // Runs the delegate chosen in the constructor; for a static property the target is
                // ignored.
                return mGet(target);
            }

            public void SetValue(object target, object value)
            {
                // With no setter mSet is null and this throws NullReferenceException, so callers
                // check CanWrite first.
                mSet(target, value);
            }

            public override string ToString()
            {
                return Name;
            }
        }
        #endregion
    }
}
