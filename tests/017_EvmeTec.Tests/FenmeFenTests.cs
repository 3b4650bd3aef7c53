using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvmeTec;
using SldWorks;
using Xunit;

namespace EvmeTec.Tests
{
    /// <summary>
    /// SolidWorks' part is played by its stand-in (SldWorksClass) on small document files made here. ConnectToSW
    /// first makes Dradetor's hidden WPF owner window (Lib.Init), which does not run under Mono, and then loads the
    /// add-in only after login and licence. So the jobs' logic is run through the add-in's own methods on a FenmeFen
    /// given the SolidWorks application, as its commands run it once connected, up to their WPF dialogs.
    /// </summary>
    public class FenmeFenTests : IDisposable
    {
        readonly string mDir = Path.Combine(Path.GetTempPath(), "FenmeFenTests-" + Guid.NewGuid().ToString("N"));
        readonly SldWorksClass mSw = new SldWorksClass();

        public FenmeFenTests() => Directory.CreateDirectory(mDir);

        public void Dispose()
        {
            try { Directory.Delete(mDir, true); } catch { }
        }

        string Doc(string name, params string[] lines)
        {
            var path = Path.Combine(mDir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        ModelDoc2 Open(string path)
        {
            int errors = 0, warnings = 0;
            return mSw.OpenDoc6(path, 0, 0, "", ref errors, ref warnings);
        }

        FenmeFen Addin() => new FenmeFen { SldWorksApp = mSw };

        [Fact]
        public void SavePart_WritesPartInfoWithSheetThicknessInMm()
        {
            var addin = Addin();
            var md = Open(Doc("Bracket.sldprt", "type=part", "sheetmetal=true", "thickness=0.002", "material=SOLIDWORKS Materials|AISI 304"));
            var part = new FenmeFen.SheetMetalPart(md) { ModelDoc = md, PPIName = Path.Combine(mDir, "Bracket.ppi") };

            FenmeFen.FetchPartDetails(md, part.ActiveConfiguration, part);
            part.MaterialName = "SS304-2mm";
            addin.SavePPI(part);

            Assert.Equal(new[] { "(+PARTNO Bracket.sldprt+)", "(+pxRawMaterial SS304-2mm+)", "(+pxThickness 2+)" }, File.ReadAllLines(part.PPIName));
        }

        [Fact]
        public void SaveAssembly_TakesSheetMetalPartsOfSubAssembliesIntoTheJobCsv()
        {
            Doc("Bracket.sldprt", "type=part", "sheetmetal=true", "thickness=0.002", "material=SOLIDWORKS Materials|AISI 304");
            Doc("Shaft.sldprt", "type=part", "material=SOLIDWORKS Materials|AISI 1020");
            Doc("Plate.sldprt", "type=part", "sheetmetal=true", "thickness=0.003");
            Doc("Sub.sldasm", "type=assembly", "component=Bracket.sldprt|Default|0");
            var asm = Open(Doc("Frame.sldasm", "type=assembly", "component=Sub.sldasm|Default|0", "component=Shaft.sldprt|Default|0", "component=Plate.sldprt|Default|1"));
            var addin = Addin();
            var parts = new List<FenmeFen.SheetMetalPart>();

            addin.SaveSubAssemblies((AssemblyDoc)asm, parts, mDir);
            FenmeFen.AssemblyUnitQty = 3;
            addin.CreateAssemblyJob(parts, mDir, "Frame");
            FenmeFen.AssemblyUnitQty = 1;

            var csv = File.ReadAllLines(Path.Combine(mDir, "Frame.csv"));
            Assert.Equal("Partname, Quantity, DueDate, Priority, RawMaterial, Customer", csv[0]);
            var row = Assert.Single(csv.Skip(1));
            Assert.Equal($"\"{Path.Combine(mDir, "Bracket.sldprt")}\", 3, {DateTime.Today.AddDays(3):MM/dd/yyyy}, Normal, \"SOLIDWORKS Materials|AISI 304\", \"\"", row);
        }

        [Fact]
        public void CheckFeasibility_TakesOnlyPartsWithASheetMetalBody()
        {
            var sheet = Open(Doc("Bracket.sldprt", "type=part", "sheetmetal=true", "thickness=0.002"));
            var solid = Open(Doc("Shaft.sldprt", "type=part"));
            var asm = Open(Doc("Frame.sldasm", "type=assembly", "component=Bracket.sldprt|Default|0"));

            Assert.True(FenmeFen.IsValidSheetmetalPart(sheet, "Default"));
            Assert.False(FenmeFen.IsValidSheetmetalPart(solid, "Default"));
            Assert.False(FenmeFen.IsValidSheetmetalPart(asm, "Default"));
        }

        [Fact]
        public void SaveCommands_AreEnabledOnlyOnTheirDocumentType()
        {
            var addin = Addin();

            Open(Doc("Bracket.sldprt", "type=part"));
            Assert.Equal((1, 0), (addin.EnablePartImport(), addin.EnableAssemblyImport()));
            Open(Doc("Frame.sldasm", "type=assembly"));
            Assert.Equal((0, 1), (addin.EnablePartImport(), addin.EnableAssemblyImport()));
        }

        [Fact]
        public void Options_ReadsTheMaterialDatabasesAndTheActivePartsProperties()
        {
            var db = Path.Combine(mDir, "custom.sldmat");
            File.WriteAllText(db, "<mstns:materials xmlns:mstns=\"http://www.solidworks.com/sldmaterials\"><classification name=\"Steel\">" +
                "<material name=\"AISI 304\"/><material name=\"AISI 1020\"/></classification></mstns:materials>");
            mSw.MaterialDatabases.Add(db);
            Open(Doc("Bracket.sldprt", "type=part", "material=custom|AISI 304", "custom:Revision=B", "property@Default:Customer=ACME"));

            Addin().OptionsCallback();

            T Static<T>(string name) => (T)typeof(FenmeFen).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(new[] { "AISI 304", "AISI 1020" }, Static<List<string>>("SWMaterials"));
            Assert.Equal(new[] { "Custom:Revision:B", "Configuration:Customer:ACME" }, Static<List<string>>("CustomProps"));
            Assert.Equal("AISI 304", FenmeFen.PartMaterial);
        }
    }
}
