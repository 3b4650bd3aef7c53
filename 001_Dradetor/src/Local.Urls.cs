namespace Dradetor
{
	public static partial class Local
	{
		/// <summary>The document (and, for a machine file, the machine) a "px:" url names.</summary>
		public static (Document doc, Machine mac) UrlToDoc(string url)
		{
			var r = UrlToDocRef(url);
			if (r.doc == 0)
				return default;
			var db = new DBSet(true);
			db.Documents.Load(new[] { r.doc });
			var mac = int.TryParse(r.extra, out var mcid) ? Machine.Get(mcid) : null;
			return (db.Documents[r.doc], mac);
		}
	}
}
