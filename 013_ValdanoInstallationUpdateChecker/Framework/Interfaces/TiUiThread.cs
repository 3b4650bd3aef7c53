using System.Threading;

namespace Valdano.Installation.Interfaces
{
	/// <summary>The synchronization context of the user interface thread.</summary>
	public interface TiUiThread
	{
		SynchronizationContext UiThread { get; set; }
	}
}

namespace Valdano.Installation.Interfaces
{
	/// <summary>Holds the user interface thread's context once the application has started.</summary>
	public class TcUiThread : TiUiThread
	{
		public SynchronizationContext UiThread { get; set; }
	}
}
