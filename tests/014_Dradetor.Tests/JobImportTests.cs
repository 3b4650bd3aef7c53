using Dradetor;
using Xunit;

namespace Dradetor.UI.Tests
{
	// The job import (NewJob.ImportJob) is a WPF window's job and its licence check reads the
	// licence from the database; the rules its CSV rows rest on run here.
	public class JobImportTests
	{
		// A row naming a CAD file is matched by part name, and only its own extension counts;
		// NX files keep a ".prt.N" version suffix.
		[Theory]
		[InlineData("Bracket.dxf", "Bracket", ".dxf")]
		[InlineData("Bracket.prt.3", "Bracket", ".prt")]
		public void CsvRowFile_SplitsIntoPartNameAndExtension(string cell, string name, string extn)
		{
			Assert.True(PX.IsSupportedFile(cell.Replace(".3", "")));
			var (n, e) = DB.GetPartNameAndExtn(cell);
			Assert.Equal(name, n);
			Assert.Equal(extn, e.ToLower());
		}
	}
}
