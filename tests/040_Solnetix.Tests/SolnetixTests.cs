using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Tests.Common;
using Xunit;

namespace Solnetix.Tests
{
    public class SolnetixTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "solnetix_" + Guid.NewGuid().ToString("N"));
        private readonly string outDir;

        public SolnetixTests()
        {
            outDir = Path.Combine(dir, "out") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(outDir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string name in new[] { "Solnetix.exe", "Solnetix.exe.config", "libkernel32.so", "NetFrameworkWrappers.dll", "ICSharpCode.SharpZipLib.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
            File.WriteAllText(Path.Combine(dir, "SolneTix_Nest_Info.ini"), "[OPTIONS]\r\nNest#=4711\r\n");
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // A part file of MetaCAM: one closed rectangle of w x h.
        private string Part(string name, double w, double h)
        {
            string path = Path.Combine(dir, name + ".pdg");
            File.WriteAllText(path, string.Format("[Part]\nMaterial=ST37\nThickness=2\n[Entity]\nType=Pline\nSeg=0,0,{0},0\nSeg={0},0,{0},{1}\nSeg={0},{1},0,{1}\nSeg=0,{1},0,0\n", w, h));
            return path;
        }

        private string Input(string action, int maxSheets, params string[] parts)
        {
            string ini = Path.Combine(dir, "SolneTix_Nest_Input.ini");
            var text = "[JobHeader]\nAction=" + action + "\nUnit=mm\nOutputFile=" + outDir + "SolneTix_Nest_Output.ini\nOutputDirectory=" + outDir
                + "\nBasename=JOB\nInvisible=1\n[Header]\nPart Count=" + parts.Length + "\nMaterial Count=1\nMaxSheetsToNest=" + maxSheets
                + "\n[Material 1]\nName=ST37\nThickness=2\nSize=1000,500\nMargins=10,10\n";
            for (int i = 0; i < parts.Length; i++)
                text += "[Part " + (i + 1) + "]\n" + parts[i].Replace("|", "\n") + "\n";
            File.WriteAllText(ini, text);
            return ini;
        }

        // Solnetix is a (hidden) WinForms program driving a running MetaCAM: MetaCAMHost runs its start beside the
        // MetaCAM stand-in, under xvfb-run on Mono.
        private string[] Run(string input, string autoset)
        {
            File.WriteAllText(Path.Combine(dir, "autoset.ini"), autoset);
            var run = ExeRunner.Run("MetaCAMHost.exe", new[] { Path.Combine(dir, "Solnetix.exe"), input }, dir, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }, timeoutMs: 60000, display: true);
            Assert.Equal(0, run.ExitCode);
            return File.ReadAllLines(outDir + "SolneTix_Nest_Output.ini");
        }

        [Fact]
        public void Nest_WritesLayoutsCodeAndNestedQuantities()
        {
            string a = Part("partA", 100, 50), b = Part("partB", 300, 200);
            string input = Input("Nest", 2,
                "Geometry=" + a + "|Min Quantity=2|Max Quantity=5|Bridge Width=5|Priority=1",
                "Geometry=" + Path.Combine(dir, "missing.pdg") + "|Min Quantity=1|Max Quantity=1",
                "Geometry=" + b + "|Min Quantity=4|Max Quantity=4|Bridge Width=5|Priority=2");

            string[] output = Run(input, "[Options]\nAlgorithm=1\n[Margins]\nST37|2=20,20\n");

            Assert.Contains("ErrorCount=0", output);
            Assert.Contains("WarningMessage1=100, Part file " + Path.Combine(dir, "missing.pdg") + " missing or not accessible", output);
            Assert.Contains("LayoutCount=1", output);
            Assert.Contains("CodeFile=" + outDir + "JOB1.nc", output);
            Assert.Contains("Part 1=partA,5", output);
            Assert.Contains("Part 2=partB,4", output);
            Assert.True(File.Exists(outDir + "JOB1.nc") && File.Exists(outDir + "JOB1.lyt"));
            Assert.StartsWith("Nesting Complete at", File.ReadAllText(outDir + "Finished.txt"));
            // the margins of autoset.ini replace those of the job; the missing part's slot takes the last part
            string[] job = File.ReadAllLines(input);
            Assert.Contains("Margins=20,20", job);
            Assert.Equal("Part Count=2", job.First(l => l.StartsWith("Part Count")));
        }

        [Fact]
        public void Nest_WarnsForPartsBelowMinimumWhenSheetsRunOut()
        {
            string big = Part("big", 900, 400);
            string[] output = Run(Input("Nest", 1, "Geometry=" + big + "|Min Quantity=3|Max Quantity=3"), "[Options]\nAlgorithm=1\n");

            Assert.Contains("LayoutCount=1", output);
            Assert.Contains("Nested Quantity=1", output);
            Assert.Contains("WarningMessage1=103, Part " + big + " nested 1 times, less than its minimum quantity", output);
        }

        [Fact]
        public void UnknownAction_IsReportedAsError()
        {
            string[] output = Run(Input("Report", 1, "Geometry=" + Part("p", 10, 10) + "|Max Quantity=1"), "[Options]\n");
            Assert.Contains("ErrorCount=1", output);
            Assert.Contains("ErrorMessage1=101, Invalid action (Report)", output);
        }

        [Fact]
        public void AutoBridgeWidth_KeepsThePartsWidthWhenNoRangeHoldsTheThickness()
        {
            string input = Input("Nest", 1, "Geometry=" + Part("p", 100, 50) + "|Max Quantity=1|Bridge Width=5");
            Run(input, "[Options]\nAlgorithm=1\nBridgeWidthAuto=1\n[BridgeWidth]\nBridgeSettingCount=1\nBridge 1=5,10,3\n");

            Assert.Contains("Bridge Width=5", File.ReadAllLines(input));
        }

        [Fact]
        public void BusBar_ChainsPartProgramsShiftedAlongTheBar()
        {
            string bar = Part("bar", 200, 40);
            File.WriteAllText(Path.Combine(dir, "bar.txt"), "G00X0Y0\nG01X200Y0\n\n");
            string[] output = Run(Input("Nest", 1, "Geometry=" + bar + "|Max Quantity=2"),
                "[Options]\nIsBusBar=1\nIxdalinBusShearWidth=5\n");

            Assert.Contains("CodeFile=" + outDir + "1.txt", output);
            Assert.Equal(new[] { "G00X0Y0", "G01X200Y0", "G00X202.5Y0", "G01X402.5Y0" }, File.ReadAllLines(outDir + "1.txt"));
        }

        [Fact]
        public void ZipFile_StoresFileAsEntry()
        {
            string src = Path.Combine(dir, "report.txt"), zip = Path.Combine(dir, "report.zip");
            File.WriteAllText(src, "nest report");
            new FileZipWrapper().ZipFile(src, zip);

            using (var z = new ZipFile(zip))
            {
                var entry = z.GetEntry("report.txt");
                Assert.NotNull(entry);
                using (var r = new StreamReader(z.GetInputStream(entry)))
                    Assert.Equal("nest report", r.ReadToEnd());
            }
        }
    }
}
