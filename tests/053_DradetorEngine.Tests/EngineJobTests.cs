using System;
using System.IO;
using System.Reflection;
using Xunit;

// The engine keeps its state in statics (agent slots, chunk size): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dradetor.Engine.Tests
{
	// The jobs behind the start, run through the methods that do their work (the start itself stops
	// at the WPF user interface, and Program.Run at the engine licence).
	public class EngineJobTests
	{
		static object Call(string method, params object[] args) =>
			typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

		static T Field<T>(string name) =>
			(T)typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		/// <summary>help: the usage names the dispatcher's arguments.</summary>
		[Fact]
		public void HelpShowsTheDispatcherUsage()
		{
			var old = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try { Call("ShowUsage"); }
			finally { Console.SetOut(old); }
			Assert.Contains("PEngine [agents=10 chunks=10]", output.ToString());
		}

		/// <summary>agents=N chunks=M: N agent slots, each free from the start, and chunks of M.</summary>
		[Fact]
		public void DispatcherArgumentsSetTheSlotsAndChunkSize()
		{
			Call("ParseArgs", (object)new[] { "agents=3", "chunks=5" });
			Assert.True(Program.UsingAgents);
			Assert.Equal(3, Program.sAgents.Length);
			Assert.All(Field<System.Threading.Tasks.Task[]>("sTasks"), t => Assert.True(t.Wait(1000)));
			Assert.Equal(5, Field<int>("ChunkSize"));
			Program.UsingAgents = false;
			Program.sAgents = new Dradetor.Net.Agent[1];
		}

		/// <summary>agents=N outside 1 to 15: agent mode keeps its one slot, free from the start.</summary>
		[Fact]
		public void AgentsOutOfRange_LeaveTheOneSlotFreeForWork()
		{
			typeof(Program).TypeInitializer.Invoke(null, null); // the statics as a new start has them
			Call("ParseArgs", (object)new[] { "agents=20" });
			Assert.True((bool)typeof(Program).GetProperty("CanPullMoreWork", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
			Program.UsingAgents = false;
		}
	}
}
