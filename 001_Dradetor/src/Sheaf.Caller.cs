using System.Runtime.CompilerServices;

namespace Dradetor
{
	public partial class Sheaf
	{
		/// <summary>The key named like the calling property (SH.Invalid when there is none).</summary>
		static SH ToSH(string prop) => Enum.TryParse<SH>(prop, out var sh) ? sh : SH.Invalid;

		/// <summary>The value of the key named like the calling property.</summary>
		protected T Get<T>([CallerMemberName] string prop = null) => Get<T>(ToSH(prop));

		/// <summary>Sets the key named like the calling property.</summary>
		protected void Set<T>(T value, [CallerMemberName] string prop = null) => Set(ToSH(prop), value);

		protected bool GetB([CallerMemberName] string prop = null) => Get<bool>(ToSH(prop));
		protected short GetSH([CallerMemberName] string prop = null) => Get<short>(ToSH(prop));
		protected string GetS([CallerMemberName] string prop = null) => Get<string>(ToSH(prop));
		protected int GetN([CallerMemberName] string prop = null) => Get<int>(ToSH(prop));
		protected float GetF([CallerMemberName] string prop = null) => Get<float>(ToSH(prop));
	}
}
