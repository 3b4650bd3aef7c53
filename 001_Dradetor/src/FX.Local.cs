using System.IO.Compression;
using System.Xml.Linq;
using Flux.API;

namespace Dradetor
{
	public static partial class FX
	{
		/// <summary>
		/// The Flux configuration in the form GetConfigUsingFXCmd answers it, read in process
		/// without starting Flux: the installed machines and bend tool catalogs ('|' separated
		/// ids, key, 0), then each file of Flux's configuration archive (file, key under the data
		/// folder, timestamp or revision).
		/// </summary>
		public static IEnumerable<(string path, string name, int ts)> GetConfig()
		{
			Sys.InitLibrary();
			var mcs = Flux.API.Machine.Installed.Select(x => x.Id).OrderBy(x => x).ToList();
			if (mcs.Count > 0)
				yield return (string.Join("|", mcs), InstalledItemKeys[0], 0);
			var libs = BTLIndex.Installed.Select(x => x.Id).OrderBy(x => x).ToList();
			if (libs.Count > 0)
				yield return (string.Join("|", libs), InstalledItemKeys[1], 0);
			using var zip = new ZipArchive(new MemoryStream(Sys.GetFluxConfig(0)));
			var xml = XDocument.Load(zip.GetEntry("manifest.xml").Open());
			foreach (var f in xml.Root.Elements("File"))
			{
				var name = (string)f.Attribute("Name");
				var file = Path.Combine(DataDir, name);
				yield return (file, name, file.IsFile() ? File.GetLastWriteTime(file).DTToTS() : (int)(uint)f.Attribute("Revision"));
			}
		}

		/// <summary>The Flux configuration files (the installed-item lists left out).</summary>
		internal static IEnumerable<(string path, string name, int ts)> ConfigFiles => Confg.Files.Where(x => x.Item3 != 0);

		/// <summary>
		/// The thumbnail a .fx file (a zip) stores in its "Thumbnail" entry; null when it has none
		/// or cannot be read.
		/// </summary>
		static byte[] GetFXThumbnail(string file)
		{
			try
			{
				using var zip = ZipFile.OpenRead(file);
				return zip.GetEntry("Thumbnail") is null ? null : zip.GetData("Thumbnail");
			}
			catch
			{
				return null;
			}
		}
	}
}
