namespace Locking.API.MetaCAM
{
	static class Program
	{
		static int Main(string[] args) => MCAMProgram.Run(args);
	}
}
