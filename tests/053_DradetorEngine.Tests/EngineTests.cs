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
			var old = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try { Program.Run(new[] { "help" }); }
			finally { Console.SetOut(old); }
			Assert.DoesNotContain("Usage", output.ToString());
		}

		[Fact]
		public void EngineStartLoadsItsDradetorDataStore()
		{
			// Every start first loads the Dradetor metadata from wad:core/metadata.curl (dradetor.wad
			// beside the program); the start goes on to Dradetor.UI (WPF) and the engine licence, so no part is taken.
			var (_, output) = Run();
			Assert.DoesNotContain("Unable to load Dradetor metadata.", output);
			Assert.DoesNotContain("part ID", output);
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
	}
}
