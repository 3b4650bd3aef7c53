/*
 * Header element, labelled by tag or by literal text, always given rank -100.
 */
namespace Dradetor;

public class GHeader : GElement
{
	public GHeader(EGTag tag)
		: base(tag)
	{ Rank = -100; }

	public GHeader(string text)
	: base(text, EGTag.None)
	{ Rank = -100; }

}//GHeader
