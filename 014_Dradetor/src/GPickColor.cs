/*
 * Color picker element bound to a path on a target object, with a ganging constructor.
 */
namespace Dradetor;

public class GPickColor : GElement
{
	public GPickColor(EGTag tag, object target, string path)
		: base(tag, target, path)
	{ }

	public GPickColor(GPickColor[] gang)
		: base(gang)
	{ }

}//GPickColor
