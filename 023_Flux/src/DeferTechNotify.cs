using System;

namespace Flux;

/// <summary>
/// Holds back a tech's property notifications while in use; when the outermost scope is
/// disposed, each held notification fires once, in the order first raised.
/// </summary>
public sealed class DeferTechNotify : IDisposable
{
	readonly Tech mTech;

	public DeferTechNotify(Tech tech)
	{
		mTech = tech;
		mTech.DeferDepth++;
	}

	public void Dispose()
	{
		if (--mTech.DeferDepth > 0) return;
		var props = mTech.Deferred.ToArray();
		mTech.Deferred.Clear();
		foreach (var prop in props) mTech.PFire(prop);
	}
}
