using System;
using System.Collections.Generic;
using System.IO;
using Tests.Common;
using Xunit;

namespace CF.Tests
{
    public class WheelToolTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "cf_" + Guid.NewGuid().ToString("N"));

        public WheelToolTests()
        {
            Directory.CreateDirectory(dir);
            foreach (string name in new[] { "CF.exe", "CF.exe.config" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // The finisher is a (hidden) WinForms program: under Mono it runs inside xvfb-run.
        private string[] Finish(params string[] input)
        {
            File.WriteAllLines(Path.Combine(dir, "cf_in.tmp"), input);
            var run = ExeRunner.Run(Path.Combine(dir, "CF.exe"), null, dir, new Dictionary<string, string> { ["MONO_IOMAP"] = "all" }, timeoutMs: 60000, display: true);
            Assert.Equal(0, run.ExitCode);
            return File.ReadAllLines(Path.Combine(dir, "cf_out.tmp"));
        }

        [Fact]
        public void WheelTool_FillsPlaceholderFromToolTechAndDropsTechLine()
        {
            string[] output = Finish(
                "00000000 BEGIN_PROGRAMM",
                "00000000 TC_TOOL_TECH(\"PTT-5\")",
                "00000000 G01X1Y1",
                "00000000 TC_WHEEL_ON(\"$-PTT-$\",1)",
                "00000000 G01X2Y2",
                "00000000 TC_WHEEL_ON(\"$-PTT-$\",2)",
                "00000000 ENDE_PROGRAMM",
                "00000000 TC_WHEEL_ON(\"$-PTT-$\",3)");

            Assert.Equal(new[] {
                "00000000 BEGIN_PROGRAMM",
                "00000000 G01X1Y1",
                "00000000 TC_WHEEL_ON(\"PTT-5\",1)",
                "00000000 G01X2Y2",
                "00000000 TC_WHEEL_ON(\"PTT-5\",2)",
                "00000000 ENDE_PROGRAMM",
                "00000000 TC_WHEEL_ON(\"$-PTT-$\",3)" }, output);
        }

        [Fact]
        public void WheelTool_TakesNameFromPttToolLineOfKind29()
        {
            string[] output = Finish(
                "00000000 DA,'PTT-1',0,0,0,0,0,0,0,0,0,28,0",
                "00000000 DA,'PTT-7',0,0,0,0,0,0,0,0,0,29,0",
                "00000000 TC_WHEEL_ON(\"$-PTT-$\",1)");

            Assert.Equal("00000000 TC_WHEEL_ON(\"PTT-7\",1)", output[2]);
        }

        [Fact]
        public void WheelTool_WithoutPlaceholderCopiesInput()
        {
            string[] input = { "00000000 BEGIN_PROGRAMM", "00000000 TC_WHEEL_ON(\"W1\",1)", "00000000 ENDE_PROGRAMM" };
            Assert.Equal(input, Finish(input));
        }
    }
}
