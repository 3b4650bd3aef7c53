/*
 * Base for objects whose properties can be read and written by name, from code, through dynamic
 * member access, or through data binding. Name lookups use DataUtil's per-type IProperty cache,
 * fetched into mDict on first use. Writes made through TrySet raise PropertyChanged with the
 * property's name.
 */
namespace Atom {
	using System;
	using System.Dynamic;
	using System.Collections.Generic;
	using System.Reflection;
	using System.ComponentModel;
	using System.Linq;
	using System.Collections;

	public class PropertyBag : DynamicObject, IBag, INotifyPropertyChanged {
		
		Dictionary<string,IProperty> mDict = null;

		public void Set(string property, object value) {
			TrySet(property, value);
		}
		
		/// <summary>
		/// Returns false, without raising anything, when the type has no writable property of that
		/// name; unknown names are not stored anywhere.
		/// </summary>
		public virtual bool TrySet(string property, object value) {
			IProperty ip = GetProperty(property);
			if( ip == null || !ip.CanWrite )
				return false;
			
			ip.Set(this, value);
			Changed(ip.Name);
			return true;
		}

		public virtual bool TryGet(string property, out object value) {
			value = null;
			IProperty ip = GetProperty(property);
			if( ip == null || !ip.CanRead )
				return false;
			
			value = ip.Get(this);
			return true;
		}

		public object Get(string property) {
			object val;
			this.TryGet(property, out val);
			return val;
		}

		/// <summary>
		/// Returns default(T) for a missing or null value and casts directly when the value already
		/// is a T. Anything else goes through Convert.ChangeType; for example, a stored Int64 read
		/// as int is converted.
		/// </summary>
		public T Get<T>(string property) {
			object val = this.Get(property);
			if( val == null )
				return default(T);
			
			var valt = val.GetType();
			if( typeof(T) == valt || val is T )
				return (T)val;

			return (T)Convert.ChangeType(val, typeof(T));
		}

		protected void Changed(string property) {
			if( this.PropertyChanged != null )
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region DynamicObject Members

		/// <summary>
		/// Lists the type's public instance properties by reflection, so generated column
		/// properties show up as dynamic members.
		/// </summary>
		public override IEnumerable<string> GetDynamicMemberNames() {
			return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty).Select(x => x.Name);
		}

		/// <summary>
		/// DynamicObject's own TryGetMember reports failure, so dynamic reads fall through to the
		/// by-name lookup in TryGet.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result) {
			if( !base.TryGetMember(binder, out result) )
				return this.TryGet(binder.Name, out result);
			
			return true;
		}

		public override bool TrySetMember(SetMemberBinder binder, object value) {
			if( !base.TrySetMember(binder, value) )
				return this.TrySet(binder.Name, value);
			
			return true;
		}

		#endregion

		/// <summary>
		/// mDict is fetched once per instance and then passed in, so later lookups skip the
		/// per-type dictionary search.
		/// </summary>
		IProperty GetProperty(string property) {
			var type = GetType();
			if( mDict == null )
				mDict = type.GetPropStorage();

			return type.GetProp(property, mDict);
		}
	}
}
