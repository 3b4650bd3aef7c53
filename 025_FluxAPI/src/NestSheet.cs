/*
 * Wraps an internal Flux.NestSheet for the API and forwards grain, priority, quantity and name to
 * it. Margin and Size are read-only and build new Margin2 and Size2 wrappers on each read.
 */
using Flux;

namespace Flux.API
{
    public class NestSheet
	{
		internal readonly Flux.NestSheet Q;

		internal NestSheet(Flux.NestSheet q) { Q = q; }

		/// <summary>
		/// A null internal sheet gives null.
		/// </summary>
		internal static NestSheet Wrap(Flux.NestSheet q) => q == null ? null : new NestSheet(q);

		[Rep(EGTag.Grain)] public EGrain Grain { get => (EGrain)Q.Grain; set => Q.Grain = (Flux.EGrain)value; }

		[Rep(6265, Semantics = ESemantics.Source)] public Margin2 Margin => new Margin2(Q.Margin);

		[Rep(6266)] public int Priority { get => Q.Priority; set => Q.Priority = value; }

		[Rep(6267)] public int Qty { get => Q.Qty; set => Q.Qty = value; }

		[Rep(6268, Semantics = ESemantics.Source)] public Size2 Size => new Size2(Q.Size);

		public string Name { get => Q.Name; set => Q.Name = value; }
	}
}
