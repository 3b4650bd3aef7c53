using System;
using System.Collections.Generic;
using System.IO;
using Tests.Common;
using Xunit;

namespace cftrumpl_clr.Tests
{
    public class CfTrumpLaserTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cftrumpl_" + Guid.NewGuid().ToString("N"));

        public CfTrumpLaserTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cftrumpl_clr.exe"), Path.Combine(dir, "cftrumpl_clr.exe"));
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // Application.DoEvents, called once a helper ran, needs a display: under Mono the run goes through xvfb-run.
        internal static void Run(string exe, string workDir, bool display = false)
        {
            display = display && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            Assert.Equal(0, ExeRunner.Run(exe, null, workDir, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }, display: display).ExitCode);
        }

        private string[] Finish(params string[] input)
        {
            File.WriteAllLines(Path.Combine(dir, "cf_in.tmp"), input);
            Run(Path.Combine(dir, "cftrumpl_clr.exe"), dir, Array.Exists(input, l => l.Contains("@@CfCall@@")));
            return File.ReadAllLines(Path.Combine(dir, "cf_out.tmp"));
        }

        [Fact]
        public void Finisher_NumbersTextBlocksAndTurnsLastLaserOffInSub()
        {
            string[] output = Finish(
                "00000000 BEGIN_PROGRAMM",
                "00000000 @@STEP,5",
                "00000000 @@LastCutLaserOff2",
                "00000000 ZA,DA,2",
                "00000000 DA,'L1','UP','',0",
                "00000000 START_TEXT",
                "00000000 TC_LASER_ON(1,\"S1\",1,100,1)",
                "00000000 TC_LASER_ON(1,\"S1\",1,100,1)",
                "00000000 TC_LASER_OFF(1)",
                "00000000 TC_PART_END(7)",
                "00000000 STOP_TEXT",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 <BACK_TO_PIERCE>",
                "00000000 TC_PART_END(3)",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM");

            Assert.Equal(new[] {
                "00000000 BEGIN_PROGRAMM",
                "00000000 ZA,DA,2",
                "00000000 DA,'L1','UP','',0",
                "00000000 START_TEXT",
                "00000000 N5TC_LASER_ON(1,\"S1\",1,100,1)",
                "00000000 N10TC_LASER_OFF(2)",
                "00000000 N15TC_PART_END(1)",
                "00000000 STOP_TEXT",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 N5TC_PART_END(2)",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM" }, output);
            Assert.True(File.Exists(Path.Combine(dir, "cf_in_bak.tmp")));
        }

        [Fact]
        public void SheetGroup_BlankedSheetLoadLineInTextBlock_IsDroppedWithoutNumber()
        {
            string[] output = Finish(
                "00000000 @@DORRIVEX",
                "00000000 BEGIN_PROGRAMM",
                "00000000 ZA,DA,1",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 <SheetLoad>",
                "00000000 TC_LASER_OFF(1)",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM");

            Assert.Equal(new[] {
                "00000000 BEGIN_PROGRAMM",
                "00000000 ZA,DA,1",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 N10TC_LASER_OFF(1)",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM" }, output);
        }

        [Fact]
        public void SheetGroup_SecondSheetLoad_GetsItsOwnSuctionGroupComment()
        {
            var input = new List<string> { "00000000 @@DORRIVEX" };
            for (int load = 0; load < 2; load++)
            {
                input.Add("00000000 <SheetLoad>");
                foreach (var v in new[] { "1234", "0567", "7654", "0001", "0010", "0100", "0007" })
                    input.Add("00000000 <SuctionGroups(\"0000" + v + "\")");
            }

            string[] output = Finish(input.ToArray());

            Assert.Equal(2, Array.FindAll(output, l => l == "00000000  ;(\"SHEETLOAD 34:145:135:140:172:3:0:4:0:10:34\")").Length);
        }

        [Fact]
        public void Sysalix_WritesSliceOffsetFromInaFile()
        {
            File.WriteAllLines(Path.Combine(dir, "job.ina"), new[] { "[Job]", "McJobSliceTate=1", "McJobSliceYoko=0" });
            string ina = Path.Combine(dir, "job.ina");

            string[] output = Finish("00000000 G01X0Y0", "00000000 @@@SYSALIX@@@,x,0|100|200|150|250|1000|500|" + ina);
            Assert.Equal(new[] { "850.00,500.00" }, File.ReadAllLines(Path.Combine(dir, "cf_out.ina")));
            Assert.Equal(new[] { "00000000 G01X0Y0" }, output);

            Finish("00000000 @@@SYSALIX@@@,x,1|100|200|150|250|1000|500|" + ina);
            Assert.Equal(new[] { "1000.00,200.00" }, File.ReadAllLines(Path.Combine(dir, "cf_out.ina")));
        }

        [Fact]
        public void Retry_WritesRetryCopyOfEachSubUnderNewNumber()
        {
            string[] output = Finish(
                "00000000 BEGIN_PROGRAMM",
                "00000000 @@RetryMaking",
                "00000000 ZA,DA,1",
                "00000000 DA,'L1','UP','',0",
                "00000000 START_TEXT",
                "00000000 <PIERCE>3/2/7/TC_LASER_ON(<PM>,\"S\",<LM>,<TN>)",
                "00000000 TC_LASER_OFF(1)",
                "00000000 STOP_TEXT",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 @@LNO,1,0,0,1",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM");

            Assert.Equal(new[] {
                "00000000 BEGIN_PROGRAMM",
                "00000000 ZA,DA,3",
                "00000000 DA,'L2','UP','',0",
                "00000000 START_TEXT",
                "00000000 N10TC_LASER_ON(6,\"S\",0,400)",
                "00000000 N20TC_LASER_OFF(1)",
                "00000000 STOP_TEXT",
                "00000000 DA,'L1','UP','',0",
                "00000000 START_TEXT",
                "00000000 N10TC_LASER_ON(3,\"S\",2,7)",
                "00000000 N20TC_LASER_OFF(1)",
                "00000000 STOP_TEXT",
                "00000000 DA,'MAIN','HP','',0",
                "00000000 START_TEXT",
                "00000000 N10L2",
                "00000000 STOP_TEXT",
                "00000000 ED",
                "00000000 ENDE_PROGRAMM" }, output);
        }

        [Fact]
        public void CfCall_RunsHelperInsideFolderOnOutputAndSkipsOthers()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cftrumpflabel.exe"), Path.Combine(dir, "cftrumpflabel.exe"));
            string[] output = Finish(
                "00000000 @@CfCall@@,..\\cftrumpflabel.exe",
                "00000000 @@CfCall@@,cftrumpflabel.exe",
                "00000000 ;COUNT *@@LABEL_DA_Count@@*");

            Assert.Equal(new[] { "00000000 ;COUNT 0" }, output);
            Assert.Equal(new[] { "00000000 ;COUNT *@@LABEL_DA_Count@@*" }, File.ReadAllLines(Path.Combine(dir, "cf_in.tmp.CfCall.2")));
        }
    }
}
