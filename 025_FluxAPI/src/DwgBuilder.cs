/*
 * Fluent wrapper over the inner drawing builder. Each Add call forwards to it and wraps the
 * builder that call returns, so calls can be chained. Save then writes what was built to a file.
 */
using Flux.API;
using System;

namespace Flux.API
{
	public class DwgBuilder
	{
		internal readonly Flux.DwgBuilder Q;
		protected internal DwgBuilder(Flux.DwgBuilder q) { Q = q; }
		internal static DwgBuilder Wrap(Flux.DwgBuilder q) { return q != null ? new DwgBuilder(q) : null; }

		public override string ToString() { return Q.ToString(); }
		public override int GetHashCode() { return Q.GetHashCode(); }
		public override bool Equals(object obj) { return obj is DwgBuilder a && a.Q.Equals(Q); }
		public DwgBuilder() { Q = new Flux.DwgBuilder(); }

		//-------------------------------------------------------------------

		public DwgBuilder Add(Pline pline) { return Wrap(Q.Add(pline?.Q)); }
		public DwgBuilder Add(Point2 pt) { return Wrap(Q.Add(pt.Q)); }

		
		/// <summary>
		/// Defaults to BaseCenter alignment and an angle of 0.0. The API alignment enum is cast by
		/// numeric value, so both enums must keep matching values.
		/// </summary>
		public DwgBuilder AddText(Point2     pt,
								  string     text,
								  double     size,
								  Color32    color,
								  ETextAlign align =  ETextAlign.BaseCenter,
								  double     angle =0.0)
		{
			return Wrap(Q.AddText(pt.Q, text, size, color.Q,(Flux.ETextAlign)align,angle));
		}

		/// <summary>
		/// openForEditing is passed through unchanged, and its default is false.
		/// </summary>
		public void Save(string file, bool openForEditing = false) { Q.Save(file, openForEditing); }

	}
}
