/*
 * Collapsible section element whose expanded state fires the optional Action only when it actually
 * changes; setting the same value again does nothing.
 */
namespace Dradetor;

public class GExpander : GElement
{
	public bool ButtonLook;
	public Action Action;
	bool mExpanded;


	//............................................
	public GExpander(EGTag tag) : base(tag)
	{ }

	public GExpander(GExpander[] gang) : base(gang)
	{ }


	//............................................
	public bool IsExpanded
	{
		get { return mExpanded; }
		set {
			if (mExpanded == value)
				return;
			mExpanded = value;
			Action?.Invoke();
			return;
		}
	}//IsExpanded

}//GExpander
