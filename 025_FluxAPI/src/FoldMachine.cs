/*
 * Looks up a fold machine by id. Both Get overloads fetch an engine machine, keep it only if it is
 * an engine FoldMachine, and wrap it. Any other result, null included, gives null.
 */
using System.IO.Compression;
using mf;
using Flux;

namespace Flux.API
{
	public class FoldMachine : Machine
	{
		internal FoldMachine(Flux.FoldMachine f)
			: base(f)
		{
		}

		public static FoldMachine Get(int id)
		{
			// The int id is turned into its string form and looked up as the string overload does,
			// with all four flags false.
			Flux.FoldMachine foldMachine = Flux.Machine.Get(id.ToString(), default(bool), default(bool), default(bool), default(bool)) as Flux.FoldMachine;
			if (foldMachine == null)
			{
				return null;
			}
			return new FoldMachine(foldMachine);
		}

		public static FoldMachine Get(string id)
		{
			Flux.FoldMachine foldMachine = Flux.Machine.Get(id, default(bool), default(bool), default(bool), default(bool)) as Flux.FoldMachine;
			if (foldMachine == null)
			{
				return null;
			}
			return new FoldMachine(foldMachine);
		}
	}

}
