/*
 * Exception whose message is the translated already-exists text for the named part.
 */
namespace Dradetor;

public class LegacyToolingAlreadyExists : DradetorException
{
	public LegacyToolingAlreadyExists(string partname)
		: base(XLator.XL(Str.LegacyToolingAlreadyExists, partname)) { }
}
