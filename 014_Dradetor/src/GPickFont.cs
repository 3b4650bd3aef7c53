/*
 * Font picker element bound to a path on a target object, with a ganging constructor.
 */
namespace Dradetor;

public class GPickFont : GElement
{
	public GPickFont(EGTag tag, object target, string path)
		: base(tag, target, path)
	{ }

	public GPickFont(GPickFont[] gang)
		: base(gang)
	{ }

}//GPickFont
