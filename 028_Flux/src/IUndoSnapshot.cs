/*
 * Undo calls the site's Apply with its latest done snapshot first and this one second; Redo swaps
 * the two.
 */
using System;

namespace Flux;

public interface IUndoSnapshot : IDisposable
{
	string? Description { get; }
	IUndoSite Site { get; }
}

public static class IUndoSnapshotExtensions
{
	public static void Undo(this IUndoSnapshot s) => s.Site.Apply(s.Site.Done.Final(), s);
	public static void Redo(this IUndoSnapshot s) => s.Site.Apply(s, s.Site.Done.Final());
}
