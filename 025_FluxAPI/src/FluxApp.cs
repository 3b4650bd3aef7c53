/*
 * Lets another process check whether the app is running, via a named mutex, and pass it a script
 * file over a named pipe with the same name.
 */
using System.Threading;

namespace Flux.API;

public static class FluxApp
{
	private static readonly string sAppId = "meta-flux";

	public static bool IsRunning
	{ get
		{	Mutex m;
			return Mutex.TryOpenExisting(sAppId,out m);
		}
	}

	public static void SubmitScriptFile(string file,int timeoutMS)
	{	using(System.IO.Pipes.NamedPipeClientStream client = new System.IO.Pipes.NamedPipeClientStream(".",sAppId,System.IO.Pipes.PipeDirection.Out))
		{	client.Connect(timeoutMS);
			client.Write("-script[<sep>]" + file);
		}
	}
}
