using System;
using System.IO;
using System.Reflection;
using Dradetor.Monitor;
using Xunit;

namespace DradetorMonitor.Tests
{
    public class LiveFolderImportRuleTests
    {
        /// <summary>
        /// A job sheet names its CAD files relative to the sheet; the live folder imports (and then
        /// moves or deletes) only those inside the sheet's folder.
        /// </summary>
        [Theory]
        [InlineData("sub/a.dxf", true)]
        [InlineData("../a.dxf", false)]
        [InlineData("../in2/a.dxf", false)]
        public void CadPathOfJobSheet_MustStayInsideTheFolder(string cadPath, bool inside)
        {
            var dir = Path.Combine(Path.GetTempPath(), "in");
            var isInFolder = typeof(FolderWatcher).GetMethod("IsInFolder", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(inside, (bool)isInFolder.Invoke(null, new object[] { dir, Path.Combine(dir, cadPath) }));
        }

        /// <summary>
        /// With spreadsheet import off, a job sheet found in the live folder is not imported, so it
        /// must stay where it is rather than be deleted as if it had been.
        /// </summary>
        [Fact]
        public void JobSheet_WithSpreadsheetImportOff_StaysInTheFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "livefolder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Dradetor.BA.Testing = true;
            try
            {
                var sheet = Path.Combine(dir, "job.csv");
                File.WriteAllText(sheet, "Part,Qty\nA,1\n");
                var set = new Dradetor.WatchSettings(new Site()) { WatchLocation = dir, EnableSpreadsheetImport = false };

                using (var watcher = (FolderWatcher)Activator.CreateInstance(typeof(FolderWatcher), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { set }, null))
                    Assert.True(File.Exists(sheet));
            }
            finally
            {
                Dradetor.BA.Testing = false;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>A settings holder as the folder or general settings hold the live-folder settings.</summary>
        class Site : Dradetor.ISheafSite
        {
            public string SHName => "Test";
            public System.Collections.Generic.Dictionary<Dradetor.SH, object> SHDict { get; set; }
            public Dradetor.ISheafSite SHParent => null;
        }
    }
}
