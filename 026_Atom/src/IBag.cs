namespace Atom {
	using System.ComponentModel;

	/// <summary>
	/// A bag of named properties read and written by name.
	/// </summary>
	public interface IBag : INotifyPropertyChanged {
		object Get(string property);
		T Get<T>(string property);
		void Set(string property, object value);
		bool TryGet(string property, out object value);
		bool TrySet(string property, object value);
	}
}
