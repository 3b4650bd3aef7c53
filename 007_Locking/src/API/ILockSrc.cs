namespace Locking.API
{
	/// <summary>
	/// A licence source: a licence file (LockFile) or a floating-licence server (LockUrl).
	/// </summary>
	public interface ILockSrc
	{
	}
}
