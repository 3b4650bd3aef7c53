/*
 * Bag reads, writes and converts an object's properties through IProperty descriptors, either by
 * descriptor or through dynamic member access by name, and raises PropertyChanged after each
 * successful write. Notifiable offers only the change-notification helpers, for classes that need
 * no property lookup.
 */
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;
using System.Runtime.CompilerServices;
using PX_ = Dradetor.PX;

namespace Dradetor
{
	[Skip]
	public class Bag : DynamicObject, IBag, INotifyPropertyChanged
	{
		/// <summary>
		/// Filled on the first GetProp call from DataUtil.GetPropStorage and reused for every later
		/// lookup on this instance.
		/// </summary>
		[Skip] private Dictionary<string, IProperty> _Props;

		public virtual IProperty GetProp(string property)
		{
			var type = GetType();
			_Props ??= DataUtil.GetPropStorage(type);
			return DataUtil.GetProp(type, property, _Props);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public object Get(IProperty property) { TryGet(property, out object value); return value; }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set(IProperty prop, object value) => TrySet(prop, value);

		public T Get<T>(IProperty prop)
		{
			if (!TryGet(prop, out object value)) return default;
			// Falls back in order: direct cast, then Converter.TryConvert, then
			// Convert.ChangeType, which throws when no conversion exists; a failed TryGet returns
			// default(T) without trying any of them.
			try { return (T)value; }
			catch
			{
				if (!Converter.TryConvert(value, out T result)) result = (T)Convert.ChangeType(value, typeof(T));
				return result;
			}
		}

		public virtual bool TryGet(IProperty prop, out object value)
		{
			value = null;
			if (prop == null || !prop.CanRead) return false;
			value = prop.GetValue(this);
			return true;
		}

		public virtual bool TrySet(IProperty prop, object value)
		{
			if (prop == null || !prop.CanWrite) return false;
			prop.SetValue(this, value);
			// Raised only after SetValue returns, under the descriptor's name, so listeners see
			// the new value.
			Changed(prop.Name);
			return true;
		}

		protected void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

		protected void Changed(params string[] props)
		{
			if (props == null) return;
			props.ForEach(prop => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop)));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public override IEnumerable<string> GetDynamicMemberNames()
			=> GetType().GetProperties(BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public)
				.Select(x => x.Name);

		/// <summary>
		/// The DynamicObject base is asked first; when it fails, the name is resolved through
		/// GetProp and read through TryGet, so dynamic access takes the same IProperty path as Get.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result) =>
			base.TryGetMember(binder, out result) || TryGet(GetProp(binder.Name), out result);

		public override bool TrySetMember(SetMemberBinder binder, object value) =>
			base.TrySetMember(binder, value) || TrySet(GetProp(binder.Name), value);
	}

	public abstract class Notifiable : INotifyPropertyChanged
	{
		protected void Changed(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

		protected void Changed(params string[] props)
		{
			if (props == null) return;
			props.ForEach(prop => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop)));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
