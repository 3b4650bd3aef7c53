using System.IO.Compression;

namespace Dradetor
{
	public partial class Fennoza
	{
		/// <summary>
		/// Writes the settings archive that ImportSettings reads: FLUX, MCAM and DRADETOR hold the
		/// configuration files of Flux, MetaCAM and Dradetor under their keys, MISC/sheets.txt the
		/// sheet stock.
		/// </summary>
		public static void ExportSettings(Stream stm)
		{
			SyncAll(true);
			using var tmp = TmpDir.New();
			using var zip = new ZipArchive(stm, ZipArchiveMode.Create, true);
			void Add(string folder, IEnumerable<(string path, string key, int ts)> files)
			{
				foreach (var (path, key, _) in files)
					if (path.IsFile() && !Skip.ContainsIC(Path.GetFileName(path)))
						zip.CreateEntryFromFile(path, folder + "/" + key);
			}
			if (FX.DataDir.IsDir())
				Add("FLUX", FX.ConfigFiles);
			if (MCAM.IsReady)
				Add("MCAM", MCAM.ConfigFiles);
			Add("DRADETOR", Config.DradetorFiles);
			var sheets = tmp.Combine("sheets.txt");
			MtlXfer.ExportSheets(sheets);
			zip.CreateEntryFromFile(sheets, "MISC/sheets.txt");
		}
	}
}
