/*
 * Runs undo and redo for one static IUndoSite. Its Done stack holds recorded snapshots with a
 * baseline at the bottom, and its Undone stack holds snapshots available for redo. Mark records a
 * new snapshot and empties the redo stack, while DoUndo and DoRedo move the top snapshot between
 * the stacks around the site's Apply and raise Events before and after. Frame nesting and an undo
 * or redo in progress both keep Mark from recording.
 */
using System;
using System.Linq;

namespace Flux
{
	public static class Undo
	{
		public enum EUndoEvent : int
			{
				PreUndo,
				PostUndo,
				PreRedo,
				PostRedo
			}

		private static	IUndoSite	mSite;
		private static	bool		mInUndoOrRedo;

		public static event Action<EUndoEvent> Events;

		public static IUndoSite	Site
		{
			get => mSite;
			set
			{
				mSite = value;
				// An empty site first gets a "<SNAP0>" baseline, which UndoDescription hides and
				// DoUndo never pops.
				if (mSite != null && mSite.Done.Count == 0) mSite.Done.Add(mSite.Capture(null, "<SNAP0>", null));
			}
		}

		public static string? RedoDescription =>
			mSite == null || mSite.Undone.Count == 0
				? null
				: (mSite.Undone.Final().Description ?? "");

		public static string? UndoDescription => 
			mSite == null || mSite.Done.Count == 0
				? null
				: (mSite.Done.Final().Description == "<SNAP0>" ? null : (mSite.Done.Final().Description ?? ""));

		private static int		sFrames;

		public class Frame : IDisposable
		{
			private readonly string mDescription;

			public Frame(string description)
			{
				mDescription = description;
				sFrames++;
			}

			public void Dispose()
			{
				// Only the outermost frame marks: with two nested frames, the inner Dispose drops
				// the count to 1 and the outer one drops it to 0, marking its description.
				if (--sFrames == 0) Undo.Mark(mDescription);
			}
		}

		public static void Dispose(IUndoSite site)
		{
			site.Done.Reversed().ForEach(a => a.Dispose());
			site.Undone.Reversed().ForEach(a => a.Dispose());
			site.Done.Clear();
			site.Undone.Clear();
		}

		public static bool DoUndo()
		{
			// At least two entries are needed so the baseline stays below whatever is undone.
			if (mSite != null && mSite.Done.Count >= 2)
			{
				var top = mSite.Done.RemoveLast();
				Events?.Invoke(EUndoEvent.PreUndo);

				try
				{
					mInUndoOrRedo = true;
					mSite.Apply(mSite.Done.Final(), top);
				}
				finally
				{
					mInUndoOrRedo = false;
				}

				Events?.Invoke(EUndoEvent.PostUndo);
				mSite.Undone.Add(top);
				return true;
			}
			else return false;
		}

		public static bool DoRedo()
		{
			if (mSite != null && mSite.Undone.Count > 0 && mSite.Done.Count > 0)
			{
				var top = mSite.Undone.RemoveLast();
				Events?.Invoke(EUndoEvent.PreRedo);

				try
				{
					mInUndoOrRedo = true;
					mSite.Apply(top, mSite.Done.Final());
				}
				finally
				{
					mInUndoOrRedo = false;
				}

				Events?.Invoke(EUndoEvent.PostRedo);
				mSite.Done.Add(top);
				return true;
			}
			else return false;
		}

		public static IUndoSnapshot? Mark(string description) => Mark(description, null);

		public static IUndoSnapshot? Mark(string description, object? param)
		{
			if (mSite != null && !mInUndoOrRedo && sFrames == 0)
			{
				var before = mSite.Done.LastOrDefault();
				var snap = mSite.Capture(before, description, param);
				if (snap != null)
				{
					mSite.Done.Add(snap);

					// A new snapshot discards the redo history, disposing each entry first.
					mSite.Undone.Reversed().ForEach(a => a.Dispose());
					mSite.Undone.Clear();
				}

				return snap;
			}
			else return null;
		}
	}
}
