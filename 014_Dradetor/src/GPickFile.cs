/*
 * File picker element bound to a target path, carrying a filter string fixed at construction.
 */
namespace Dradetor;

public class GPickFile : GElement
{
	public GPickFile(EGTag tag, object target, string path, string filter)
		: base(tag, target, path)
	{
		Filter = filter;
	}

	public string Filter
	{ get; private set; }

}//GPickFile
