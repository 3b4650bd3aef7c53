using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tests.Common;
using Xunit;

namespace cftrumpflabel.Tests
{
    public class LabelEncodeTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cftrumpflabel_" + Guid.NewGuid().ToString("N"));
        private static readonly Encoding ShiftJis = Encoding.GetEncoding("shift_jis");

        public LabelEncodeTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cftrumpflabel.exe"), Path.Combine(dir, "cftrumpflabel.exe"));
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private void Run(params string[] args) =>
            Assert.Equal(0, ExeRunner.Run(Path.Combine(dir, "cftrumpflabel.exe"), args, dir, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }).ExitCode);

        [Fact]
        public void Finisher_RewritesLabelCommandsOfCfInBesideExe()
        {
            File.WriteAllLines(Path.Combine(dir, "cf_in.tmp"), new[] {
                "00000000 ;ラベル",
                "00000000 Data*Base64~UGFydEE=*,5",
                "00000000 LabelData*Base64_2~UGFydEE=*,1",
                "00000000 LabelData*Base64_3~S1,1",
                "00000000 LabelData*Base64_4~,C:\\parts\\a.pdg,1",
                "00000000 Data*PartTypeIndex~,C:\\parts\\a.pdg,2",
                "00000000 * '*Base64~S1',a,b,c,d",
                "00000000 N10*@@TC_LABEL_PartSub@@*,1",
                "00000000 DA,5,0,1,x,y,*Base64Conv*I72I105,2.5,z,3",
                "00000000 TEXT*Base64CF*",
                "00000000 CONT",
                "00000000 ;COUNT *@@LABEL_DA_Count@@*" }, ShiftJis);

            Run();

            Assert.Equal(new[] {
                "00000000 ;ラベル",
                "00000000 * '2',2,b,5,d",
                "00000000 N10TC_LABEL(1)",
                "00000000 DA,5,0,1,x,y,'SGk=',5,z,3",
                "00000000 TEXTCONT",
                "00000000 ;COUNT 1" }, File.ReadAllLines(Path.Combine(dir, "cf_out.tmp"), ShiftJis));
        }

        [Fact]
        public void PartsOfOnePdgShareSmallestIdAndOnlyThatOneIsConverted()
        {
            string input = Path.Combine(dir, "in.nc"), output = Path.Combine(dir, "out.nc");
            File.WriteAllLines(input, new[] {
                "00000000 Data*Base64~QQ==*,5",
                "00000000 Data*Base64~Qg==*,3",
                "00000000 LabelData*Base64_2~QQ==*,1",
                "00000000 LabelData*Base64_2~Qg==*,2",
                "00000000 LabelData*Base64_2~Qw==*,4",
                "00000000 LabelData*Base64_3~S1,1",
                "00000000 LabelData*Base64_4~,p.pdg,1",
                "00000000 LabelData*Base64_4~,p.pdg,2",
                "00000000 Data*PartTypeIndex~,p.pdg,7",
                "00000000 * '*Base64~S1',a,b,c,d",
                "00000000 N20*@@TC_LABEL_PartSub@@*,4",
                "00000000 DA,5,0,1,x,y,*Base64Conv*I65,1,z,0",
                "00000000 DA,3,0,1,x,y,*Base64Conv*I66,1,z,0",
                "00000000 ;COUNT *@@LABEL_DA_Count@@*" }, ShiftJis);

            Run(input, output);

            Assert.Equal(new[] {
                "00000000 * '7',7,b,3,d",
                "00000000 DA,3,0,1,x,y,'Qg==',1,z,0",
                "00000000 ;COUNT 1" }, File.ReadAllLines(output, ShiftJis));
        }
    }
}
