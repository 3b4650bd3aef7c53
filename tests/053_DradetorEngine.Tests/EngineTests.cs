using System;
using System.IO;
using System.Reflection;
using Dradetor.Net;
using Tests.Common;
using Xunit;

namespace Dradetor.Engine.Tests
{
	public class EngineTests
	{
		static (int Code, string Output) Run(params string[] args)
		{
			var (code, output, _) = ExeRunner.Run("PEngine.exe", args, timeoutMs: 60000);
			return (code, output);
		}

		[Fact]
		public void HelpIsBehindTheEngineLicence()
		{
			// The engine's commands run only where the engine is licensed; without a licence
			// "help" ends without printing the usage.
			var (code, output) = Run("help");
			Assert.DoesNotContain("Usage", output);
			Assert.Equal(0, code);
		}

		[Fact]
		public void SaveFXConvertsADrawingToAnFxFile()
		{
			var dir = Path.Combine(Path.GetTempPath(), "pengine-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var dxf = Path.Combine(dir, "square.dxf");
			var fx = Path.Combine(dir, "square.fx");
			File.WriteAllText(dxf, SquareDxf(100));
			var (code, output) = Run("-SAVEFX", dxf, fx);
			Assert.Equal(0, code);
			Assert.Contains(fx, output);
			Assert.True(new FileInfo(fx).Length > 0);
		}

		[Fact]
		public void BacklogRunWithoutServerTouchesNoPart()
		{
			// With no server to reach, the backlog run ends before it takes any part.
			var (code, output) = Run();
			Assert.DoesNotContain("part ID", output);
			Assert.Equal(0, code);
		}

		[Fact]
		public void DispatcherChainsStagesAndCountsEachKindInItsSlot()
		{
			// A successful stage is handed on to Action + 1, and every work kind comes before Stop,
			// after which only control messages stand.
			Assert.Equal(EWork.Optimize, EWork.Convert + 1);
			Assert.Equal(EWork.CostRollup, EWork.Optimize + 1);
			Assert.True(EWork.Breps < EWork.Stop && EWork.Nest < EWork.Stop && EWork.Stop < EWork.Query);
			var stat = new Stat();
			foreach (var w in new[] { EWork.Convert, EWork.Optimize, EWork.CostRollup, EWork.Nest, EWork.Breps, EWork.Convert })
				stat.Add(new Event { Action = w, IsError = w == EWork.Nest });
			Assert.Equal(6, stat.Total);
			Assert.Equal(new[] { 6, 2, 1, 1, 1, 1 }, stat.Counts);
			Assert.Equal(1, stat.Errors);
		}

		[Fact]
		public void InProcessAFinishedBrepsStageEndsItsChain()
		{
			// Breps is the last stage before Stop: without agents its results must not go on to
			// Stop (and beyond) as work.
			Program.UsingAgents = false;
			Program.sAgents = new Agent[1];
			var done = new Results();
			done.All.Add(new WorkResult { In = (Id)7, Out = (Id)7, Result = EWorkResult.Success });
			typeof(Program).GetMethod("PostResult", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { (new WorkChunk(EWork.Breps, new[] { (Id)7 }), done) });
			Assert.Null(Program.sAgents[0]);
		}

		static string SquareDxf(double size)
		{
			var w = new StringWriter();
			w.WriteLine("0\nSECTION\n2\nENTITIES");
			var pts = new[] { (0.0, 0.0), (size, 0.0), (size, size), (0.0, size) };
			for (int i = 0; i < 4; i++)
			{
				var (x1, y1) = pts[i];
				var (x2, y2) = pts[(i + 1) % 4];
				w.WriteLine($"0\nLINE\n8\n0\n10\n{x1}\n20\n{y1}\n30\n0\n11\n{x2}\n21\n{y2}\n31\n0");
			}
			w.WriteLine("0\nENDSEC\n0\nEOF");
			return w.ToString();
		}
	}
}
