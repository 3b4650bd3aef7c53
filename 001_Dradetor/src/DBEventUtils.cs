using Net = Dradetor.Net;

namespace Dradetor;

public static class DBEventUtils
{
	/// <summary>
	/// Return IEnumerable of events related to documents only 
	/// </summary>
	/// <param name="events"></param>
	/// <returns></returns>
	public static IEnumerable<Net.EventData> GetDocumentEvents(this IEnumerable<Net.EventData> events)
	{
		return events.Where(x => IsDocumentEvent(x));
	}

	/// <summary>
	/// Document item types occupy the half-open range First up to, but not including, Last.
	/// </summary>
	public static bool IsDocumentEvent(this Net.EventData ev) => ev.ItemType >= ItemType.First && ev.ItemType < ItemType.Last;
}
