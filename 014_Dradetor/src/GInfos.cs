/*
 * Holds a raw array of pairs; the params form takes its tag from the first array item.
 */
namespace Dradetor;

public class GInfos : GElement
{
	public readonly object[] Pairs;

	public GInfos(Glob owner, params object[] kvps)
		: base("", EGTag.None)
	{
		Pairs = kvps;
	}

	public GInfos(params object[] kvps)
		: base((EGTag)kvps[0])
	{
		Pairs = kvps;
	}

}//GInfos
