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
    }
}
