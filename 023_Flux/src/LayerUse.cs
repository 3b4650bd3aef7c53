/*
 * Describes a layer by name pattern, color and use, with wildcard-to-regex conversion.
 */
using System.Runtime.CompilerServices;

namespace Flux
{
	public struct LayerUse
	{
		public string Name;
		public Color32 Color;
		public Layer2.EUse Use;
		
		public string RegExpForWildcard => "^"+Name.Replace("*",".*")+"$";
	}
}
