/*
 * Lists every inner tool list as an array of wrappers that is built fresh on each read.
 */
using System.Linq;

namespace Flux.API;

public static class BToolLists {
	public static BToolList[] All => Flux.BToolLists.All.Select(BToolList.Wrap).ToArray();
}
