using System.Threading;

namespace Valdano.Installation.Interfaces
{
	/// <summary>The synchronization context of the user interface thread.</summary>
	public interface TiUiThread
	{
		SynchronizationContext UiThread { get; }
	}
}
