/*
 * Marks the end of an expander's block of elements, optionally carrying an action set at
 * construction.
 */
namespace Dradetor;

public class GEndExpander : GElement
{
	public GEndExpander(EGTag tag)
		: base(tag)
	{ }

	public GEndExpander(EGTag tag, Action act)
		: base(tag)
	{
		Action = act;
	}

	public GEndExpander(GEndExpander[] gang)
		: base(gang)
	{ }

	public Action Action
	{ get; private set; }

}//GEndExpander
