/*
 * Separator element; Navigation-tagged ones get rank 100 and Selection-tagged ones 200, others
 * keep whatever rank the base gives.
 */
namespace Dradetor;

public class GSeparator : GElement
{
	public GSeparator(EGTag tag)
		: base(tag)
	{
		if (tag == EGTag.Navigation)
			Rank = 100;
		if (tag == EGTag.Selection)
			Rank = 200;
	}

	public GSeparator(GSeparator[] gang)
		: base(gang)
	{ }

	public GSeparator(string name)
		: base(name, EGTag.None)
	{ }

}//GSeparator
