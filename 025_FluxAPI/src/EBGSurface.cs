/*
 * Surface kinds reported by BendTech.GetBGSurfaces: Finger or Flat.
 */
namespace Flux.API;


public enum EBGSurface
{
	Flat,
	Finger
}
