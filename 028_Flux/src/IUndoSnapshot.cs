using System;

namespace Flux;

public interface IUndoSnapshot : IDisposable
{
	string? Description { get; }
	IUndoSite Site { get; }

	/// <summary>
	/// Default methods treating this snapshot as the other end of the transition from the site's
	/// latest state.
	/// </summary>
	public void Undo() => Site.Apply(Site.Done.Final(), this);
	public void Redo() => Site.Apply(this, Site.Done.Final());
}
