/*
 * Read-only value-type wrapper exposing the T0 and T1 values of an inner domain.
 */
namespace Flux.API;

public readonly struct TDomain {
	internal readonly Flux.TDomain Q;
	internal TDomain(Flux.TDomain q) { Q = q; }
	public double T0 => Q.T0;
	public double T1 => Q.T1;
}
