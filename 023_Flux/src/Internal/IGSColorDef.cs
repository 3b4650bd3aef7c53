/*
 * Color definition entity holding a single Color32 value.
 */
namespace Flux.Internal
{
	internal class IGSColorDef : IGSEnt
	{
		public Color32 Value;
	}
}
