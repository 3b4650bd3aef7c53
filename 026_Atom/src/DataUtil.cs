/*
 * Builds runtime types derived from PropertyBag, with one property per DataTable column plus any
 * extra fields, and copies table rows into instances of them. GetTempType emits each type into one
 * shared dynamic module and caches it by its field list. GetPropertyBags fills one instance per
 * row. GetProp wraps a reflected property in an IProperty that later reads and writes it. Wrappers
 * are cached per type in sPropStorage, so GetProp looks each name up by reflection at most once
 * per type.
 */
namespace Atom {
	using System;
	using System.Data;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.Linq;
	using System.Threading;
	using System.Text;

	/// <summary>
	/// ORM stuff.
	/// </summary>
	public static class DataUtil {

		#region Helpers

		/// <summary>
		/// Generated types, keyed by their field-list text; the entry count also numbers the next
		/// generated type name.
		/// </summary>
		private static Dictionary<string, Type> sTempTypes = new Dictionary<string, Type>(1000);

		public static bool IsNull(this object obj) {
			return obj == null || obj == DBNull.Value;
		}

		/// <summary>
		/// Table columns come first in column order, then the extra fields; with no fields at all,
		/// plain PropertyBag is returned and nothing is emitted.
		/// </summary>
		public static Type GetTempType(DataTable dt, KeyValuePair<string, Type>[] extraFields) {
			var fields = new List<KeyValuePair<string, Type>>();
			if( dt != null ) {
				foreach( DataColumn dc in dt.Columns )
					fields.Add(new KeyValuePair<string, Type>(dc.ColumnName, dc.DataType));
			}

			if( extraFields != null && extraFields.Length > 0 ) {
				fields.AddRange(extraFields);
			}

			if( fields.Count == 0 )
				return typeof(PropertyBag);

			// Columns Id (Int32) and Name (String) give the key "Id Int32 Name String ", so tables
			// with the same names, short type names and order share one type.
			StringBuilder keysb = new StringBuilder();
			foreach( var kvp in fields )
				keysb.Append(kvp.Key + " " + kvp.Value.Name + " ");

			string tempKey = keysb.ToString();

			// go look for one first.
			Type ttype;
			if( sTempTypes.TryGetValue(tempKey, out ttype) )
				return ttype;

			var mb = GetModuleBuilder();
			// Deriving from PropertyBag lets every generated instance also be read and written by
			// name and through dynamic member access.
			TypeBuilder tb = mb.DefineType(string.Format("_DataUtil_Type_{0}_", sTempTypes.Count), TypeAttributes.Public, typeof(PropertyBag));

			foreach( var kvp in fields ) {
				var pname = kvp.Key;
				var pfield = "_" + pname;
				PropertyBuilder pb = tb.DefineProperty(pname, System.Reflection.PropertyAttributes.None, kvp.Value, null);
				FieldBuilder fb = tb.DefineField(pfield, kvp.Value, FieldAttributes.Private);
				// OR-ing FamANDAssem (2) and Family (4) gives 6, the Public access value, so the
				// accessors end up public.
				MethodAttributes attrs = MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.FamANDAssem | MethodAttributes.Family;

				var mbGetter = tb.DefineMethod("get_" + pname, attrs, kvp.Value, Type.EmptyTypes);
				var il = mbGetter.GetILGenerator();
				// Getter body: load this, load the private backing field and return it; the setter
				// below loads this and the value and stores it into the field.
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldfld, fb);
				il.Emit(OpCodes.Ret);
				var mbSetter = tb.DefineMethod("set_" + pname, attrs, null, new Type[] { kvp.Value });
				il = mbSetter.GetILGenerator();
				il.Emit(OpCodes.Ldarg_0);
				il.Emit(OpCodes.Ldarg_1);
				il.Emit(OpCodes.Stfld, fb);
				il.Emit(OpCodes.Ret);
				pb.SetGetMethod(mbGetter);
				pb.SetSetMethod(mbSetter);
			}

			// CreateType finishes the type, and caching it means later calls with the same key
			// reuse it instead of emitting another.
			ttype = tb.CreateType();
			sTempTypes.Add(tempKey, ttype);

			return ttype;
		}

		public static IProperty GetProp(this Type type, string property) {
			return type.GetProp(property, null);
		}

		public static IProperty GetProp(this PropertyInfo info) {
			return info.ReflectedType.GetProp(info.Name);
		}

		public static List<PropertyBag> ToBags(this DataTable dt, params KeyValuePair<string, Type>[] extra) {
			return GetPropertyBags(dt, extra);
		}

		/// <summary>
		/// Returns null for a null table. Only table columns are copied, so extra fields keep their
		/// default values.
		/// </summary>
		public static List<PropertyBag> GetPropertyBags(DataTable dt, params KeyValuePair<string, Type>[] extraFields) {
			if( dt == null )
				return null;

			Type type = DataUtil.GetTempType(dt, extraFields);

			var list = new List<PropertyBag>(dt.Rows.Count);
			// The constructor call is compiled once per call, so each row's instance is created
			// without reflection.
			var func = Expression.Lambda<Func<PropertyBag>>(Expression.New(type)).Compile();
			var columns = new List<IProperty>();
			// columns[i] lines up with column index i, which lets row[i] be written to the
			// matching property below.
			foreach( DataColumn dc in dt.Columns )
				columns.Add(DataUtil.GetProp(type, dc.ColumnName));

			foreach( DataRow row in dt.Rows ) {
				PropertyBag dyn = func();

				for( int i = 0; i < columns.Count; ++i )
					columns[i].Set(dyn, Cast(row[i]));

				list.Add(dyn);
			}

			return list;
		}

		/// <summary>
		/// The dynamic assembly is created on first use and is run-only; every generated type goes
		/// into this one module.
		/// </summary>
		internal static ModuleBuilder GetModuleBuilder() {
			if( sModBuilder == null ) {
				AssemblyName an = new AssemblyName();
				an.Name = "AtomTempTypes";
				AssemblyBuilder ab = Thread.GetDomain().DefineDynamicAssembly(an, AssemblyBuilderAccess.Run);
				sModBuilder = ab.DefineDynamicModule(ab.GetName().Name, false);
			}

			return sModBuilder;
		}

		private static object Cast(object obj) {
			// you cannot assign a type of DBNull, so get null instead.
			if( obj != null && obj.GetType() == typeof(System.DBNull) )
				return null;

			return obj;
		}

		#endregion

		#region Generator Code

		private static ModuleBuilder sModBuilder;

		/// <summary>
		/// Wraps a PropertyInfo or FieldInfo in getter and setter delegates. A property without a
		/// get or set accessor leaves that delegate null; Get then returns null and Set does
		/// nothing.
		/// </summary>
		class Property : IProperty {
			private Func<object, object> mGetter;
			private Action<object, object> mSetter;

			public Property(MemberInfo mi) {
				mInfo = mi;

				if( mi is PropertyInfo ) {
					PropertyInfo pi = (PropertyInfo)mi;
					mGetter = GetGetter(pi);
					mSetter = GetSetter(pi);
				} else {
					FieldInfo fi = (FieldInfo)mi;
					mGetter = GetGetter(fi);
					mSetter = GetSetter(fi);
				}
			}

			MemberInfo mInfo { get; set; }

			private static Action<object, object> GetSetter(FieldInfo fi) {
				var func = new Action<object, object>((target, value) => { fi.SetValue(target, value); });
				return func;
			}

			private static Func<object, object> GetGetter(FieldInfo fi) {
				var func = new Func<object, object>((target) => { return fi.GetValue(target); });
				return func;
			}

			private static Action<object, object> GetSetter(PropertyInfo pi) {
				if( pi.CanWrite == false )
					return null;

				// Passing true includes non-public accessors, so properties with private setters
				// can still be written.
				var setMethod = pi.GetSetMethod(true);
				var func = new Action<object, object>((target, value) => { setMethod.Invoke(target, new object[] { value }); });
				return func;
			}

			static readonly object[] EmptyObjs = new object[0];
			private static Func<object, object> GetGetter(PropertyInfo pi) {
				if( pi.CanRead == false )
					return null;

				var getMethod = pi.GetGetMethod(true);
				var func = new Func<object, object>((target) => { return getMethod.Invoke(target, EmptyObjs); });
				return func;
			}

			public string Name { get { return mInfo.Name; } }
			public bool CanRead { get { return mGetter != null; } }
			public bool CanWrite { get { return mSetter != null; } }

			public object Get(object target) { return mGetter != null ? mGetter(target) : null; }
			public void Set(object target, object value) { if( mSetter != null ) mSetter(target, value); }
		}

		#endregion

		/// <summary>
		/// The lookup and insert happen under a lock on the per-type dictionary. A name with no
		/// matching instance property is cached as null, so callers get null and the failed
		/// reflection lookup is not repeated.
		/// </summary>
		internal static IProperty GetProp(this Type type, string property, Dictionary<string, IProperty> dict) {
			// cache is helpful for people who don't store
			if( dict == null )
				dict = GetPropStorage(type);

			IProperty prop = null;
			lock( dict ) {
				if( dict.TryGetValue(property, out prop) )
					return prop;

				PropertyInfo pi = type.GetProperty(property, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if( pi != null )
					prop = new Property(pi);
				dict[property] = prop;
			}

			return prop;
		}

		#region explorer stuff

		/// <summary>
		/// One name-to-IProperty cache per type, shared by GetProp and by every PropertyBag of that
		/// type.
		/// </summary>
		private static Dictionary<Type, Dictionary<string, IProperty>> sPropStorage = new Dictionary<Type, Dictionary<string, IProperty>>();

		internal static Dictionary<string, IProperty> GetPropStorage(this Type type) {
			Dictionary<string, IProperty> dict = null;
			// Only creation of the per-type dictionary is locked here; the returned dictionary is
			// locked on itself when it is written.
			lock( sPropStorage ) {
				if( !sPropStorage.TryGetValue(type, out dict) )
					sPropStorage[type] = dict = new Dictionary<string, IProperty>();
			}
			return dict;
		}

		#endregion

	}
}
